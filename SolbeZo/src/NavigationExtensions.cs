/*
 * Extension methods that write typed values into Prism navigation parameters under the NavParams
 * keys, read them back, and navigate back to the previous page with a saved or canceled result.
 * The Add methods return the same parameters object so calls can be chained, and AddModel also
 * stores the model's Id so a receiving page can look the item up again if the model itself is
 * absent. The GetModel overloads first read the Model key and fall back to searching a collection
 * by that Id; UpsertToParent and ReturnToParent send a model back that the parent reads with
 * WasSaved, WasCanceled and GetModel.
 */
using Prism.Navigation;

using SolbeZo.Abstractions;
using SolbeZo.Shared;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;

namespace SolbeZo
{
    internal static class NavigationExtensions
    {
        public static INavigationParameters AddLastRoute(this INavigationParameters p, string lastRoute)
        {
            p.Add(NavParams.LastRoute, lastRoute);
            return p;
        }

        public static INavigationParameters AddId(this INavigationParameters p, string id)
        {
            p.Add(NavParams.Id, id);
            return p;
        }

        public static INavigationParameters AddEnumFlag<T>(this INavigationParameters p, T flag) where T : Enum
        {
            p.Add(NavParams.EnumFlag, flag);
            return p;
        }

        public static INavigationParameters AddModel<T>(this INavigationParameters p, T model) where T : IWithId
        {
            p.Add(NavParams.Model, model);
            return AddId(p, model.Id);
        }

        public static INavigationParameters AddDeviceModel<T>(this INavigationParameters p, T model) where T : Enum
        {
            p.Add(NavParams.DeviceModel, model);
            return p;
        }

        public static T GetDeviceModel<T>(this INavigationParameters p) where T : Enum
        {
            return p.GetValue<T>(NavParams.DeviceModel);
        }

        public static T GetModel<T>(this INavigationParameters p) where T : IWithId
        {
            return p.GetValue<T>(NavParams.Model);
        }

        /// <summary>
        /// Resolves the model from the Model key, else by matching the Id key against the available
        /// devices; a device of a type other than T gives null through the as cast. While the
        /// result is null and tryCount is above zero it waits 100 ms and calls itself with one
        /// fewer try, so the default of 2 allows up to three lookups over about 200 ms.
        /// </summary>
        public static async Task<T> GetModel<T>(this INavigationParameters p, Lazy<IAvailableDevices> getCollection, int tryCount = 2) where T : class, IWithId
        {
            var model = default(T);
            if (!p.TryGetValue(NavParams.Model, out model))
            {
                if (p.TryGetValue(NavParams.Id, out string id))
                {
                    // Devices is read again on each attempt, so a device that appears during the
                    // delay can be found on a retry.
                    model = getCollection.Value.Devices.FirstOrDefault(x => x.Id == id) as T;
                }
            }

            if (model is null && tryCount > 0)       // -- the model may not be available yet, e.g. while a device is moved from one store to another.
                                                    // -- Wait before trying again.
            {
                await Task.Delay(100);
                tryCount--;
                return await p.GetModel<T>(getCollection, tryCount);
            }

            return model;
        }

        /// <summary>
        /// Same lookup as the async overload but against the given collection and without retries;
        /// it returns null when neither key is present or no item has the Id.
        /// </summary>
        public static T GetModel<T>(this INavigationParameters p, ICollection<T> getCollection) where T : class, IWithId
        {
            var model = default(T);
            if (!p.TryGetValue(NavParams.Model, out model))
            {
                if (p.TryGetValue(NavParams.Id, out string id))
                {
                    // Ids are compared with string equality, which is ordinal and case-sensitive.
                    model = getCollection.FirstOrDefault(x => x.Id == id);
                }
            }

            return model;
        }

        public static RouteDelegate<TSrc, TDest> GetRouteDelegate<TSrc, TDest>(this INavigationParameters p) 
            where TSrc : IConnectorBase
            where TDest : IConnectorBase
        {
            return p.GetValue<RouteDelegate<TSrc, TDest>>(NavParams.RoutingDelegate);
        }

        public static T GetEnumFlag<T>(this INavigationParameters p) where T : Enum
        {
            return p.GetValue<T>(NavParams.EnumFlag);
        }

        public static string GetId(this INavigationParameters p)
        {
            return p.GetValue<string>(NavParams.Id);
        }

        public static string GetGroupId(this INavigationParameters p)
        {
            return p.GetValue<string>(NavParams.GroupId);
        }

        public static Lazy<TrulyObservableCollection<ISource>> GetSources(this INavigationParameters p)
        {
            return p.GetValue<Lazy<TrulyObservableCollection<ISource>>>(NavParams.Sources);
        }

        public static Func<Lazy<TrulyObservableCollection<IDestination>>> GetDestinations(this INavigationParameters p)
        {
            return p.GetValue<Func<Lazy<TrulyObservableCollection<IDestination>>>>(NavParams.Destinations);
        }

        public static bool GetEditFlag(this INavigationParameters p)
        {
            return p.GetValue<bool>(NavParams.IsEdit);
        }

        public static string GetPreviousRoute(this INavigationParameters p)
        {
            return p.GetValue<string>(NavParams.LastRoute);
        }

        public static string GetPageRoute(this INavigationParameters p)
        {
            return p.GetValue<string>(NavParams.PageRoute);
        }

        public static bool WasSaved(this INavigationParameters p)
        {
            return p.GetValue<bool>(NavParams.WasSaved);
        }

        public static bool WasCanceled(this INavigationParameters p)
        {
            return p.GetValue<bool>(NavParams.WasCanceled);
        }

        public static Task UpsertToParent<T>(this INavigationService nav, T savedItem)
        {
            // Goes back with WasSaved set to true and the item under Model, so the parent page can
            // tell a save apart from a cancel and pick up the item.
            return nav.GoBackAsync((NavParams.WasSavedInstance.Item1, NavParams.WasSavedInstance.Item2),
                                    (NavParams.Model, savedItem));
        }

        public static Task ReturnToParent<T>(this INavigationService nav, T savedItem)
        {
            // Same as UpsertToParent but flags WasCanceled, still passing the item under Model.
            return nav.GoBackAsync((NavParams.WasCanceledInstance.Item1, NavParams.WasCanceledInstance.Item2),
                                    (NavParams.Model, savedItem));
        }
    }
}
