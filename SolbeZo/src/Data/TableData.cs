/*
 * Common base that joins Datasync client records to the ITableData contract.
 */
using SolbeZo.Abstractions;
using Microsoft.Datasync.Client;

namespace SolbeZo.Data;

public abstract class TableData : DatasyncClientData, ITableData
{
}
