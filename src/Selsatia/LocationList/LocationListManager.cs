/*
 * Creates one shared instance on the first read of LocationList and loads the list from resources
 * at that point. Later reads return that same list object.
 */
namespace Selsatia.LocationList
{
    public class LocationListManager
    {
        static LocationListManager self = null;

            LocationList locationList;

        private LocationListManager()
        {
            locationList = LocationList.LoadFromResources(); 
        }

        public static LocationList LocationList
        {
            get
            {
                return GetInstance().locationList;
            }
        }

        private static LocationListManager GetInstance()
        {
            // The lock ensures that concurrent first reads create only one instance, so the
            // resources load once.
            lock (typeof(LocationListManager))
            {
                if (self == null) 
                {
                    self = new LocationListManager();
                }
            }
            return self;
        }
    }
}
