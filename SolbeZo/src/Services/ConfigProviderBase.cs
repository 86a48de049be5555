/*
 * ResetTable is a parameterless void callback; its handlers get no arguments and return nothing.
 */
using System.Runtime.CompilerServices;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Datasync.Client;
using Prism.Ioc;
using System.Collections.Concurrent;

namespace SolbeZo.Services;

internal delegate void ResetTable();
