/*
 * Category ids for enabled and disabled items, numbered from one.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using Prism.Ioc;

namespace SolbeZo.ViewModel;

public enum CategoryIds
{
    Enabled = 1,
    Disabled = 2
};
