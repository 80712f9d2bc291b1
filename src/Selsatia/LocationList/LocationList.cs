/*
 * Holds locations and countries that XmlSerializer reads from the document at the path or URL
 * CTranslate.translate returns for "#locationlist". Get finds a location by BaseId and falls back
 * to the entry whose BaseId is DefaultId.
 */
using System.Xml.Serialization;
using System.IO;
using System.Collections.Generic;
using Selsatia.Localize;
using System.Xml;
using System;

namespace Selsatia.LocationList
{
    [XmlRoot("locationList")]
    public class LocationList
    {
        public LocationList()
        {
            locations = new List<Location>();
            countries = new List<Country>();
        }

        [XmlArray("locations"), XmlArrayItem("location")]
        public Location[] Locations
        {
            // The getter returns a fresh array on each call, so edits to it leave the list
            // unchanged.
            get { return locations.ToArray(); }
            set 
            {
                // XmlSerializer uses this setter, which replaces the whole contents rather than
                // appending.
                locations.Clear();
                locations.AddRange(value);
            }
        }

        [XmlArray("countries"), XmlArrayItem("country")]
        public Country[] Countries
        {
            get { return countries.ToArray(); }
            set
            {
                countries.Clear();
                countries.AddRange(value);
            }
        }


        /// <summary>
        /// Any failure, from a missing file to malformed XML, is written to standard error and
        /// yields an empty list, so callers never get null.
        /// </summary>
        public static LocationList LoadFromResources()
        {
            LocationList result = null;

            XmlTextReader xmlReader = null;

            try
            {      
                xmlReader = new XmlTextReader(CTranslate.translate("#locationlist"));
                // DTDs are skipped instead of processed.
                xmlReader.DtdProcessing = DtdProcessing.Ignore;

                XmlSerializer xmlSerializer = new XmlSerializer(typeof(LocationList));

                result = (LocationList)xmlSerializer.Deserialize(xmlReader);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: can't read locationlist ");
                Console.Error.WriteLine(e.ToString());

                result = new LocationList();
            }
            finally
            {
                // The reader is closed on both paths; it stays null if its constructor threw.
                if (xmlReader != null)
                {
                    xmlReader.Close();
                }
            }

            return result;
        }

        public Location Get(string baseId)
        {
            // The match is exact and case-sensitive. An unknown id falls back to the DefaultId
            // location, and the result is null if that entry is absent too.
            Location loc = locations.Find(delegate(Location location)
            {
                return baseId == location.BaseId;
            });
            if (loc == null)
            {
                loc = locations.Find(delegate(Location location)
                {
                    return location.BaseId == DefaultId;
                });
            }
            return loc;
        }

        private const string DefaultId = "GEEx900000";
        private List<Location> locations;
        private List<Country> countries;
    }
}
