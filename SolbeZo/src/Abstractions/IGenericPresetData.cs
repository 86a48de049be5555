namespace SolbeZo.Abstractions
{
    /// <summary>
    /// A stored routing preset of a device group.
    /// </summary>
    public interface IGenericPresetData : ITableData, IWithName, IWithShortcut, IWithGroupId
    {
    }

    public interface IGenericVwPresetData : IGenericPresetData
    {
        /// <summary>
        /// What the preset page hands back with the preset (not stored): the screens and walls
        /// that have a source, and those the preset is for.
        /// </summary>
        List<IDestination> Returns { set; }
        List<IDestination> For { set; }
    }

    public interface IMatrixPresetData : IGenericPresetData
    {
    }
}
