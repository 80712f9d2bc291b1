/*
 * Country node of the location list: its name is an XML attribute and its cities form a "cities"
 * array of "city" elements for XmlSerializer. ToString returns the name.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Selsatia.LocationList
{
    public class Country
	{
        #region fields

        private String name;
        private List<City> cities;

        #endregion fields

        #region constructors

        public Country()
        {
            this.cities = new List<City>();
        }

        #endregion constructors

        #region properties

        [XmlAttribute("name")]
        public String Name
        {
            set { this.name = value; }
            get { return this.name; }
        }
        
        [XmlArray("cities")]
        [XmlArrayItem("city")]
        public City[] Cities
        {
            // Replaces the whole list; a null array makes AddRange throw ArgumentNullException
            // after the list has already been cleared.
            set
            {
                this.cities.Clear();
                this.cities.AddRange(value);
            }
            // Returns a new array on each read, so changes to that array do not reach the stored
            // list.
            get { return this.cities.ToArray(); }
        }

        #endregion properties

        #region methods

        public override string ToString()
        {
            return name;
        }

        #endregion methods
	}
}
