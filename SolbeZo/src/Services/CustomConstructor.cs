/*
 * Factory delegate that builds a device from the container and its stored data; the device and the
 * data share one enum model type.
 */
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.ViewModel.VideoWall;
using Prism.Ioc;

namespace SolbeZo.Services;
internal delegate TDevice CustomConstructor<TModel, TData, TDevice>(IContainerProvider contianer, TData data)
    where TData: AlbetixDevice<TModel> 
    where TModel : Enum
    where TDevice: IGenericDeviceBase<TModel>;
