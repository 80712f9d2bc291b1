/*
 * Holds one location record that XmlSerializer maps to the attributes baseId, country, city and
 * postalCode. The public parameterless constructor is what XmlSerializer needs. ToString returns
 * the base id, so lists of locations show that value.
 */
using System.Xml.Serialization;

namespace Selsatia.LocationList
{
	public class Location
	{
		string baseId;
		string cityName;
		string countryName;
		string postalCode;
		
		public Location()
		{
		}

		[XmlAttribute("baseId")]
		public string BaseId
		{
			get { return baseId; }
			set { baseId = value; }
		}
		
		[XmlAttribute("country")]
		public string CountryName
		{
			get { return countryName; }
			set { countryName = value; }
		}
		
		[XmlAttribute("city")]
		public string CityName
		{
			get { return cityName; }
			set { cityName = value; }
		}
		
		[XmlAttribute("postalCode")]
		public string PostalCode
		{
			get { return postalCode; }
			set { postalCode = value; }
		}

		public override string ToString()
		{
			return baseId;
		}
	}
}
