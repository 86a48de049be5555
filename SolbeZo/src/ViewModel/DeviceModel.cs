/*
 * Pairs a device model enum value with a display name.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
namespace SolbeZo.ViewModel;
public record DeviceModel(eDeviceModels Model, string Name);
