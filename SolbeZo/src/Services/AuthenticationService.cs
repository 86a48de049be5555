/*
 * Holds the parent window object used for authentication, plus an authentication failure
 * exception.
 */
using SolbeZo.Abstractions;
using SolbeZo.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using System.Security.Cryptography;
using System.Text.Json;
using SolbeZo.Constants;
using Microsoft.Extensions.Logging;

namespace SolbeZo.Services;
public static class AuthenticationHelper
{
  /// <summary>
  /// Typed as object; it stays null until set.
  /// </summary>
  public static object? ParentWindow { get; set; }
}
class AuthenticationException : Exception
{
  public AuthenticationException(string msg): base(msg) {}
}
