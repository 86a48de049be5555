/*
 * Classifies a node as the input or output side; every alias shares one of three values.
 */
using System.ComponentModel.DataAnnotations;
using SolbeZo.Abstractions;

namespace SolbeZo.Shared;


public enum eNodeType
{
    Unknown = 0,
    In = 1,
    Out = 2,
    None = Unknown,
    Input = In,
    Source = In,
    Tx = In,
    Output = Out,
    Destination = Out,
    Rx = Out,
    receiver = Out,
}
