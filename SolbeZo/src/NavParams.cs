/*
 * Holds the key names that pages put into and read from navigation parameters, plus ready-made
 * key/value pairs for common boolean flags. Each key equals its own field name through nameof, so
 * renaming a field changes the key that is sent.
 */
namespace SolbeZo
{
    public static class NavParams
    {
        public const string Id = nameof(Id);
        public const string Name = nameof(Name);
        public const string GroupId = nameof(GroupId);
        public const string Model = nameof(Model);
        public const string DeviceModel = nameof(DeviceModel);
        public const string Destinations = nameof(Destinations);
        public const string IsEdit = nameof(IsEdit);
        public const string Sources = nameof(Sources);
        public const string WasSaved = nameof(WasSaved);
        public const string WasCanceled = nameof(WasCanceled);
        public const string LastRoute = nameof(LastRoute);
        public const string PageRoute = nameof(PageRoute);
        public const string RoutingDelegate = nameof(RoutingDelegate);
        public const string EnumFlag = nameof(EnumFlag);
        public const string Devices = nameof(Devices);
        public const string OnClose = nameof(OnClose);
        public const string OnEnter = nameof(OnEnter);
        public const string MinPinLength = nameof(MinPinLength);
        public const string CloseOnRemove = nameof(CloseOnRemove);
        public const string Device = nameof(Device);
        public const string Color = nameof(Color);

        public static (string, bool) WasSavedInstance = new(WasSaved, true);
        public static (string, bool) WasCanceledInstance = new(WasCanceled, true);
        /// <summary>
        /// Unlike the other pairs, this key is a literal rather than a nameof, so it stays
        /// "useModalNavigation" whatever the field is called.
        /// </summary>
        public static (string, bool) UseModalInstance = new("useModalNavigation", true);
        /// <summary>
        /// This pair names its elements key and value, while the others are read through Item1 and
        /// Item2.
        /// </summary>
        public static (string key, bool value) IsEditInstance = new(IsEdit, true);
    }
}
