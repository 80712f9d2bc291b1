/*
 * Provides a WPF user control where the user picks a location (country, city and postal code), a
 * forecast display mode and a time zone. The control turns these choices into a ten-character id,
 * a short time-zone key and a UTC offset in minutes. The Id setter works the other way round: it
 * checks the radio button named by the id's fourth character, then walks the location list to
 * reselect country, city and postal code. Countries with more than 50 cities use the autocomplete
 * box acbCities and the others use the combo box cbxCities, and the city handlers branch on
 * whichever is visible. isChanged is shared by the setters and handlers, and only construction or
 * the host resets it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using Selsatia.Localize;
using Selsatia.LocationList;

namespace LanAdapterConfig
{
    /// <summary>
    /// Parameterless callback type, used here for OnLoaded.
    /// </summary>
    public delegate void DlgNotification();
    public partial class displayControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Length an id must have before the Id setter applies it; any other length is ignored
        /// without error.
        /// </summary>
        private const int IdLength = 10;
        /// <summary>
        /// Forecast mode characters, kept in the radio buttons' Tag and written at index 3 of the
        /// id; '0' is also the fallback when no button is checked.
        /// </summary>
        private const char ForecastModeMinMax           = '0';
        private const char ForecastModeAvgRainProbability = '1';
        private const char ForecastModeAvgHumidity      = '2';
        private const char ForecastModeAvgWindSpeed     = '3';

        /// <summary>
        /// Set to true by the Id and TimeZone setters and by the country and city selection
        /// handlers; acbCities_SelectionChanged also reads it to decide whether to preselect the
        /// first postal code.
        /// </summary>
        private bool isChanged;
        /// <summary>
        /// Filled by InitDisplayOptions; SetForecastMode and GetForecastMode scan it, so both
        /// depend on the constructor having run.
        /// </summary>
        private RadioButton[] radioButtons;
        /// <summary>
        /// Invoked from UserControl_Loaded when set, so the host can run code once the control has
        /// loaded.
        /// </summary>
        public DlgNotification OnLoaded = null;

        public bool IsValid
        {
            get
            {
                return GetIsValid();
            }
        }

        /// <summary>
        /// The radio buttons get their tags before any id can be applied, and isChanged is reset
        /// last so the control starts unchanged whatever the setup steps did.
        /// </summary>
        public displayControl()
        {
            InitializeComponent();
            Translate();
            InitDisplayOptions();
            InitTimeZone();
            InitLocation();
            isChanged = false;
        }

        private string tl (string _strg)
        {
            return CTranslate.translate (_strg);
        }

        /// <summary>
        /// Replaces each label, radio button and tooltip text with the localized string looked up
        /// by its key.
        /// </summary>
        private void Translate()
        {
            lbLocation.Content = CTranslate.translate ("#dc.location");
            lbCountries.Content = CTranslate.translate ("#dc.countries:");
            lbCities.Content = CTranslate.translate("#dc.cities:");
            lbPostal.Content = CTranslate.translate ("#dc.postal:");
            lbOptions.Content = CTranslate.translate ("#dc.options");
            rbMinMax.Content = CTranslate.translate ("#dc.MinMax");
            rbTempWindSpeed.Content = CTranslate.translate ("#dc.TempWindSpeed");
            rbTempHumidity.Content = CTranslate.translate ("#dc.TempHumidity");
            rbTempRainProbability.Content = CTranslate.translate ("#dc.TempRainPobability");
            lblTimezoneHeader.Content = CTranslate.translate ("#dc.timezoneHeader");
            lblTimezone.Content = CTranslate.translate ("#dc.timezone:");
            acbCountries.ToolTip = CTranslate.translate ("#dc.toolTipCountries");
            acbCities.ToolTip = CTranslate.translate ("#dc.toolTipCities");
        }

        /// <summary>
        /// Each radio button carries its mode character in Tag, so the mode is read and set by
        /// scanning radioButtons rather than by naming buttons.
        /// </summary>
        private void InitDisplayOptions()
        {
            rbMinMax.Tag = ForecastModeMinMax;
            rbTempHumidity.Tag = ForecastModeAvgHumidity;
            rbTempRainProbability.Tag = ForecastModeAvgRainProbability;
            rbTempWindSpeed.Tag = ForecastModeAvgWindSpeed;
            
            radioButtons = new RadioButton[] { rbMinMax, rbTempHumidity, rbTempRainProbability, rbTempWindSpeed };
        }

        private void InitLocation()
        {
            acbCountries.ItemsSource = LocationListManager.LocationList.Countries;
        }

        private void InitTimeZone()
        {
            // The system time zones are copied into an array that becomes the combo box items, and
            // the first is selected so TimeZone and UtcOffset have a value from the start.
            TimeZoneInfo[] timeZones = new TimeZoneInfo[TimeZoneInfo.GetSystemTimeZones().Count];
            TimeZoneInfo.GetSystemTimeZones().CopyTo(timeZones, 0);
            cbxTimezone.Items.Clear();
            cbxTimezone.ItemsSource = timeZones;

            if (cbxTimezone.Items.Count > 0)
            {
                cbxTimezone.SelectedIndex = 0;
            }
        }

        public bool IsChanged
        {
            get
            {
                return isChanged;
            }
            set
            {
                isChanged = value;
            }
        }

        /// <summary>
        /// Built from the selected postal code's BaseId, with whatever sits at index 3 replaced by
        /// the chosen mode; for example it becomes '2' when rbTempHumidity is checked. With no
        /// postal code selected the result is empty.
        /// </summary>
        public string Id
        {
            get
            {
                if (cbxPostal.SelectedItem != null)
                {
                    string baseId = ((PostalCode)cbxPostal.SelectedItem).BaseId;
                    Char[] idChar = baseId.ToCharArray();
                    idChar[3] = GetForecastMode();
                    return new string(idChar);
                }
                else
                {
                    return string.Empty;
                }
            }

            // Only a ten-character value is applied, mode first and then location; isChanged is
            // set even when no matching location is found.
            set
            {
                if (value.Length == IdLength)
                {
                    SetForecastMode(value);
                    SetBaseId(value);
                    isChanged = true;
                }
            }
        }

        /// <summary>
        /// Looks the location up under the id with index 3 replaced by 'x', so every forecast mode
        /// of one place shares a lookup key. It then selects the country, fills the city control
        /// that suits the city count, selects the city in both controls and finally the postal code
        /// by its index. If no location, country or city matches, the steps stop at that point.
        /// </summary>
        private void SetBaseId(string id)
        {
            Char[] baseId = id.ToCharArray();
            baseId[3] = 'x';
            Location location = LocationListManager.LocationList.Get(new string(baseId));
            if (location != null)
            {
                foreach (Country country in LocationListManager.LocationList.Countries)
                {
                    if (location.CountryName == country.Name)
                    {
                        acbCountries.SelectedItem = country;

                        // Same rule as acbCountries_SelectionChanged: more than 50 cities go to
                        // the autocomplete box, otherwise the combo box, which stays disabled for
                        // a country with no cities.
                        if (country.Cities.Length > 50)
                        {
                            acbCities.Visibility= Visibility.Visible;
                            cbxCities.Visibility = Visibility.Collapsed;
                            acbCities.ItemsSource = country.Cities;
                        }
                        else
                        {
                            acbCities.Visibility = Visibility.Collapsed;
                            cbxCities.Visibility = Visibility.Visible;
                            cbxCities.ItemsSource = country.Cities;
                            cbxCities.IsEnabled = country.Cities.Length >= 1;
                        }
                        foreach (City city in country.Cities)
                        {
                            if (location.CityName == city.Name)
                            {
                                acbCities.SelectedItem = city;
                                cbxCities.SelectedItem = city;
                                // Selecting in code opens the drop-down in cbxCities_SelectionChanged.
                                cbxCities.IsDropDownOpen = false;
                                cbxPostal.ItemsSource = city.PostalCodes;
                                // IndexOf gives -1 for an unknown postal code, which leaves the
                                // list without a selection; the list is enabled only when there is
                                // more than one code to choose.
                                cbxPostal.SelectedIndex = city.IndexOf(location.PostalCode);
                                cbxPostal.IsEnabled = city.PostalCodes.Length > 1;
                                return;
                            }
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Checks each button whose tag equals the id's fourth character; an unknown character
        /// leaves the current check as it is.
        /// </summary>
        private void SetForecastMode(string id)
        {
            char forecastChar = id[3];

            foreach (RadioButton rb in radioButtons)
            {
                if ((char)rb.Tag == forecastChar)
                {
                    rb.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Returns the tag of the first checked button in radioButtons order, or '0' when none is
        /// checked.
        /// </summary>
        private char GetForecastMode()
        {
            foreach (RadioButton rb in radioButtons)
            {
                if (rb.IsChecked.Value)
                {
                    return (char)rb.Tag;
                }
            }
            return ForecastModeMinMax;
        }

        public string TimeZone
        {
            get
            {
                if (cbxTimezone.Items.Count > 0)
                {
                    return GetShortId((TimeZoneInfo)cbxTimezone.SelectedItem);
                }
                else
                {
                    return string.Empty;
                }
            }

            // Compares the value with the short key of each zone and selects the match; with no
            // match nothing changes and isChanged keeps its value.
            set
            {
                string timeZoneString = "";
                foreach (TimeZoneInfo timeZone in cbxTimezone.Items)
                {
                    timeZoneString = GetShortId(timeZone);
                    if (timeZoneString == value)
                    {
                        cbxTimezone.SelectedItem = timeZone;
                        isChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Minutes from the zone's base offset, so daylight saving is not included: +05:30 gives
        /// 5*60+30 = 330, and -03:30 gives -3*60 + -30 = -210 because both TimeSpan parts carry the
        /// sign.
        /// </summary>
        public int UtcOffset
        {
            get
            {
                TimeZoneInfo timeZone = (TimeZoneInfo)cbxTimezone.SelectedItem;
                return timeZone.BaseUtcOffset.Hours * 60 + timeZone.BaseUtcOffset.Minutes;
            }
        }
        
        /// <summary>
        /// The key is the hash of the zone id as eight lowercase hex digits; the TimeZone getter
        /// and setter both use this same form.
        /// </summary>
        private string GetShortId(TimeZoneInfo timeZone)
        {
            return timeZone.Id.GetHashCode().ToString("x8");
        }

        # region events
        /// <summary>
        /// Swaps in the city control that suits the new country and gives it that country's cities;
        /// isChanged is set even when the selection was cleared.
        /// </summary>
        private void acbCountries_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (acbCountries.SelectedItem != null)
            {
                if (((Country)acbCountries.SelectedItem).Cities.Length > 50)
                { 
                    acbCities.Visibility = Visibility.Visible;
                    cbxCities.Visibility = Visibility.Collapsed;
                    acbCities.ItemsSource = ((Country)acbCountries.SelectedItem).Cities;
                }
                else
                {
                    acbCities.Visibility = Visibility.Collapsed;
                    cbxCities.Visibility = Visibility.Visible;
                    cbxCities.ItemsSource = ((Country)acbCountries.SelectedItem).Cities;
                    cbxCities.IsEnabled = ((Country)acbCountries.SelectedItem).Cities.Length >= 1;
                }
            }
            isChanged = true;
        }

        /// <summary>
        /// Typing in the country box empties the city and postal text and disables postal choice
        /// until a city is picked again.
        /// </summary>
        private void acbCountries_TextChanged(object sender, RoutedEventArgs e)
        {
            acbCities.Text = "";
            cbxPostal.Text = "";
            cbxPostal.IsEnabled = false;
        }

        /// <summary>
        /// Also called by cbxCities_SelectionChanged, so it reads the city from whichever city
        /// control is visible. It fills the postal list from that city and preselects the first
        /// postal code only when isChanged is already true; SetBaseId sets the postal index itself.
        /// </summary>
        private void acbCities_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (acbCities.Visibility == Visibility.Visible)
            {
                if (acbCities.SelectedItem != null)
                {
                    City city = (City)acbCities.SelectedItem;
                    cbxPostal.ItemsSource = city.PostalCodes;
                    cbxPostal.IsEnabled = city.PostalCodes.Length > 1;
                    if (city.PostalCodes.Length >= 1 && isChanged)
                    {
                        cbxPostal.SelectedIndex = city.IndexOf(city.PostalCodes[0].Name);
                    }
                }
            }
            else
            {
                if (cbxCities.SelectedItem != null)
                {
                    City city = (City)cbxCities.SelectedItem;
                    cbxPostal.ItemsSource = city.PostalCodes;
                    cbxPostal.IsEnabled = city.PostalCodes.Length > 1;
                    if (city.PostalCodes.Length >= 1 && isChanged)
                    {
                        cbxPostal.SelectedIndex = city.IndexOf(city.PostalCodes[0].Name);
                    }
                }
            }
            isChanged = true;
        }

        private void acbCities_TextChanged(object sender, RoutedEventArgs e)
        {
            cbxPostal.Text = "";
        }

        # endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (OnLoaded != null)
            {
                OnLoaded();
            }
        }

        /// <summary>
        /// Shares the postal-code logic with the autocomplete path, then opens the drop-down when
        /// the list holds more than one city.
        /// </summary>
        private void cbxCities_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            acbCities_SelectionChanged(sender, e);
            if (cbxCities.Items.Count > 1)
            {
                cbxCities.IsDropDownOpen = true;
            }
        }

        /// <summary>
        /// For a country with a single city, that city's name is put into cbxCities. With no
        /// country selected the cast yields null, reading Cities throws, and both city lists are
        /// emptied instead.
        /// </summary>
        private void acbCountries_DropDownClosed(object sender, RoutedPropertyChangedEventArgs<bool> e)
        {
            try
            {
                if (((Country)acbCountries.SelectedItem).Cities.Length == 1)
                {
                    cbxCities.Text = ((Country)acbCountries.SelectedItem).Cities[0].Name;
                }
            }
            catch
            {
                acbCities.ItemsSource = null;
                cbxCities.ItemsSource = null;
            }
        }

        /// <summary>
        /// Fills the postal list from the chosen city and shows its first code's name; any
        /// exception, such as one from having no city selected, is swallowed.
        /// </summary>
        private void acbCities_DropDownClosed(object sender, RoutedPropertyChangedEventArgs<bool> e)
        {
            try
            {
                PostalCode[] postalCodes = ((City)acbCities.SelectedItem).PostalCodes;

                cbxPostal.ItemsSource = postalCodes;

                if (postalCodes.Length >= 1)
                {
                    cbxPostal.Text = postalCodes[0].Name;
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Valid when no country is chosen at all, or when country, city (in the visible city
        /// control) and postal code are all selected; &amp;&amp; binds tighter than ||, so a
        /// partial choice is invalid.
        /// </summary>
        public bool GetIsValid()
        {
            if (acbCities.Visibility == Visibility.Visible)
            {
                return (acbCountries.SelectedItem != null && acbCities.SelectedItem != null && cbxPostal.SelectedItem != null || acbCountries.SelectedItem == null);
            }
            else
            {
                return (acbCountries.SelectedItem != null && cbxCities.SelectedItem != null && cbxPostal.SelectedItem != null || acbCountries.SelectedItem == null);
            }
        }

        
    }
}
