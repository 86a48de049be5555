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
    }

    public interface IMatrixPresetData : IGenericPresetData
    {
    }
}
