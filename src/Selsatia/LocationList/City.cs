/*
 * Represents a city in the location list, read from XML with its name as an attribute and its
 * postal codes as a wrapped element array, and shown in lists by its name.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Selsatia.LocationList
{
    public class City
    {
        private List<PostalCode> postalCodes = new List<PostalCode>();
        private string name = null;
        public City()
        {
        }

        [XmlAttribute("name")]
        public string Name
        {
            set
            {
                name = value;
            }
            get
            {
                return name;
            }
        }

        /// <summary>
        /// The getter returns a new array on each call, so editing that array leaves the city
        /// unchanged; the setter replaces the whole list.
        /// </summary>
        [XmlArray("postalCodes")]
        [XmlArrayItem("postalCode")]
        public PostalCode[] PostalCodes
        {
            set
            {
                postalCodes.Clear();
                postalCodes.AddRange(value);
            }
            get
            {
                return postalCodes.ToArray();
            }
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Returns the position of the first postal code with the given name, or -1 if none
        /// matches; the display control passes this straight into SelectedIndex.
        /// </summary>
        public int IndexOf(string _pc)
        {
            foreach (PostalCode pc in postalCodes)
            {
                if (pc.Name == _pc)
                    return postalCodes.IndexOf(pc);
            }
            return -1;
        }
    }
}
