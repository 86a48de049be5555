/*
 * Base for stored table rows: a settable id plus an update timestamp.
 */
using System;

namespace SolbeZo.Abstractions
{
    public interface ITableData : IWithIdSetter, IWithId
    {
        public DateTimeOffset UpdatedAt { get; set; }
    }
}
