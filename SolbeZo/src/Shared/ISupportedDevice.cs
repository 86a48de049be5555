/*
 * Lets a type list the device models it supports, as values of enum T.
 */
using System;

namespace SolbeZo.Shared;

interface ISupportedDevice<T> where T : Enum
{
    T[] DeviceModel { get; }
}
