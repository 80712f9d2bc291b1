/*
 * Provides a small dialog that offers a fixed list of ten interface languages and returns the
 * chosen two-letter code. LanguageItem pairs a display name with its code and shows the name
 * through ToString. FormLanguage preselects the entry for the code it is given and reports the
 * selection after OK closes it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Resources;
using Selsatia.Localize;

namespace LanAdapterConfig
{
    public class LanguageItem
    {
        public string Language { get; set; }
        public string Code { get; set; }
        public LanguageItem(string _language, string _code)
        {
            Language = _language;
            Code = _code;
        }
        public override string ToString()
        {
            return Language;
        }
    }
    public partial class FormLanguage : Window
    {
        public List<LanguageItem> myLanguageList = new List<LanguageItem>();
        /// <summary>
        /// An empty code selects German; a code missing from the list leaves nothing selected.
        /// </summary>
        public FormLanguage(string _code)
        {
            InitializeComponent();
            
            myLanguageList = new List<LanguageItem>();
            myLanguageList.Add(new LanguageItem("deutsch","de"));
            myLanguageList.Add(new LanguageItem("nederlands","nl"));
            myLanguageList.Add(new LanguageItem("english","en"));
            myLanguageList.Add(new LanguageItem("française","fr"));
            myLanguageList.Add(new LanguageItem("italiano","it"));
            myLanguageList.Add(new LanguageItem("norsk","no"));
            myLanguageList.Add(new LanguageItem("polski","pl"));
            myLanguageList.Add(new LanguageItem("russian","ru"));
            myLanguageList.Add(new LanguageItem("español","es"));
            myLanguageList.Add(new LanguageItem("svenska","sv"));
            cbxLanguage.ItemsSource = myLanguageList;
            if (_code == "")
                cbxLanguage.SelectedItem = FindItemByCode("de");
            else
                cbxLanguage.SelectedItem = FindItemByCode(_code);
        }
        /// <summary>
        /// Linear search that returns the first item with that code, or null.
        /// </summary>
        private LanguageItem FindItemByCode(string _code)
        {
            foreach (LanguageItem li in myLanguageList)
            {
                if (li.Code == _code)
                    return li;
            }
            return null;
        }
        /// <summary>
        /// Falls back to "de" when nothing is selected, the same default the constructor uses.
        /// </summary>
        public string GetLanguageCode()
        {
            if (cbxLanguage.SelectedItem != null)
                return ((LanguageItem)cbxLanguage.SelectedItem).Code;
            return "de";
        }
        private void Translate()
        {
        }
        /// <summary>
        /// Setting DialogResult closes a window opened with ShowDialog and makes that call return
        /// true.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
