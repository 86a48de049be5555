/*
 * Editor over endpoint parameters of type TParams, which must have a parameterless constructor; it
 * exposes node assignment as a nullable picker option.
 */
using SolbeZo.Shared;

namespace SolbeZo.Abstractions;

internal interface IEndpointEditor<TParams, TDest>: IViewModelBase <TParams>, IElementEditor, IUpdatable<TParams> where TParams : IVideoWallDestinationParametersAst, new()
{
    public bool IsNodeAssigned { get; }
    public PickerOption<TDest>? AssignedNode { get; }
}
