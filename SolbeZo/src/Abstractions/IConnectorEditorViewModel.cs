/*
 * Declares the editor-side connector view model, combining connector contracts and settable name
 * and enable flags with a mirror mode.
 */
using SolbeZo.Shared;
using System.ComponentModel;

namespace SolbeZo.Abstractions
{
    public interface IConnectorEditorViewModel : IConnectorViewModel, IConnectorBase,
        IWithId, IWithGroupId, IWithColor, IWithEnable,
        IWithName, IWithNumber, IViewModelBase, INotifyPropertyChanged,
        IErrorHandler, IWithOnline, IWithMessage, IWithNodeType,
        IWithEnableSetter, IWithNameSetter
    {
        public eMirrorModes MirrorMode { get; set; }
    }
}
