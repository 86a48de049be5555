/*
 * Immutable event data for a matrix mixer route, where one input is sent to one or more outputs
 * with a signal type.
 */
using System;
using SolbeZo.Shared;

namespace SolbeZo.Devices;

public record MatrixMixerRouteEventArgs
{
    public MatrixMixerRouteEventArgs() { this.Type = eSignalType.Unknown; }
    public MatrixMixerRouteEventArgs(string ID, int Input, int Output, eSignalType Type)
    {
        this.ID = ID;
        this.Input = Input;
        // The single output is wrapped in a one-element array, so both constructors expose outputs
        // the same way.
        this.Output = new int[] { Output };
        this.Type = Type;
    }

    public MatrixMixerRouteEventArgs(string ID, int Input, int[] Output, eSignalType Type)
    {
        this.ID = ID;
        this.Input = Input;
        // The caller's array reference is stored as it is, so later changes to that array show
        // through, and record equality compares it by reference.
        this.Output = Output;
        this.Type = Type;
    }

    public string ID { get; }
    public int Input { get; }
    public int[] Output { get; }
    public eSignalType Type { get; }
}
