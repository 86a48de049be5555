/*
 * SetComplexId lets a handler rewrite a table item in place, since the item is passed by ref.
 */
using SolbeZo.Abstractions;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline;
using Prism.Ioc;

namespace SolbeZo.Data;

public delegate void SetComplexId<T>(ref T item) where T: ITableData;
