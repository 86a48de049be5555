using System.ComponentModel.DataAnnotations;
using SolbeZo.Abstractions;

namespace SolbeZo.Shared;


public enum eNodeType
{
    Unknown = 0,
    In = 1,
    Out = 2,
}
