/*
 * Picks the connector-editing DataTemplate for an item. Editor view models over Connector or
 * VwConnector use the shared source template for source nodes. Otherwise they use a destination
 * template specific to the connector kind, looked up by key in application resources.
 */
using System;
using System.Runtime.CompilerServices;
using SolbeZo.Data;
using SolbeZo.Data.VideoWall;
using SolbeZo.Shared;
using SolbeZo.ViewModel;
using Microsoft.Maui.Controls;

namespace SolbeZo.Styles
{
    internal sealed class ConnectorsViewSelector : DataTemplateSelector
    {
        private static DataTemplate ResolveByName(string name)
        {
            // If the value under that key is not a DataTemplate, the cast throws an
            // InvalidCastException.
            return (DataTemplate)Application.Current.Resources[name];
        }

        private Lazy<DataTemplate> EditSourceConnector => new(ResolveByName("EditSourceConnector"));

        private Lazy<DataTemplate> EditDestinationConnector => new(ResolveByName("EditDestinationConnector"));

        private Lazy<DataTemplate> EditVwDestinationConnector => new(ResolveByName("EditVwDestinationConnector"));

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Any other item type, including null, falls to the discard arm and throws
            // SwitchExpressionException carrying the item.
            return item switch
            {
                ConnectorEditorViewModel<Connector> model => model.Type == eNodeType.Source ? EditSourceConnector.Value : EditDestinationConnector.Value,
                ConnectorEditorViewModel<VwConnector> model => model.Type == eNodeType.Source ? EditSourceConnector.Value : EditVwDestinationConnector.Value,
                _ => throw new SwitchExpressionException(item)
            };
        }
    }
}
