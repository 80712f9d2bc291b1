using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace Selsatia.Localize
{
    /// <summary>Class <c>CTranslate</c> is used for a simple multi language capability.
    ///   Translations can be defined in xml files. In case a key can not be found or the needed
    ///   translation text is missing the string, given for translation, is simply returned.
    /// </summary>  
    public static class CTranslate
    {
        #region Members

            /// <summary>
            /// Null until _langCode is set; translate then falls back to returning the key
            /// unchanged.
            /// </summary>
            static private string langCode = null;
            static private Dictionary<string,string> transDict = null;

        #endregion

        #region Properties
     
            /// <summary>Getter / <c>setter</c>  for current language
            /// </summary>  
            static public string _langCode
            {
                // Setting the language discards every loaded translation, so readTransData must be
                // called again after each change.
                set
                { 
                    langCode = value; 
                    transDict = new Dictionary<string,string>();
                }
                get  { return langCode; }
            }

        #endregion

        #region public methods

            /// <summary>
            /// Translates the given key to the current language
            /// </summary>
            /// <param name="_key"></param>
            /// <returns>
            /// Returns the translated string if found. If not the string will be returned unmodified.
            /// </returns>
            /// <remarks>
            /// This function must be called explicitely; there is no data binding.
            /// </remarks>
            static public string translate(string _key)
            {
                // Determine whether an object with the key _key exists
                if (_key != null && _key.StartsWith("#"))
                {
                    // Only keys starting with "#" are looked up; any other string, and null, is
                    // returned as given.
                    if (transDict != null && transDict.ContainsKey(_key))
                        return transDict[_key];
                }
                return _key;
            }

            /// <summary>Streams the given XML-file and initializes the translation object.</summary>
            /// <param name="_xmlFile">XML-& filename</param>
            static public void readTransData(string _xmlFile)
            {
                // A missing or malformed file is swallowed silently; the dictionary stays as it
                // was and keys pass through untranslated.
                try
                {
                    using (XmlReader xml = XmlReader.Create(_xmlFile))
                        loadXmlData(xml);
                }
                catch (Exception ex)
                {
                }
            }
            /// <summary>
            /// Stream overload with the same silent failure; the reader is not disposed, so the
            /// caller keeps ownership of the stream.
            /// </summary>
            static public void readTransData(System.IO.Stream _xmlStream)
            {
                try
                {
                    XmlReader xml = XmlReader.Create(_xmlStream);			
                    loadXmlData(xml);
                }
                catch (Exception ex)
                {
                }
            }

        #endregion

        #region private methods

            /// <summary>Parse XML-Data and initialize XML-translation-dictionary
            /// </summary>
            /// <param name="_xml">XML-object</param>
            static private void loadXmlData(XmlReader _xml)
            {
                try
                {
                    // Start traversal
                    if (_xml != null)
                    {
                        _xml.MoveToContent();
                        // An empty root element holds no entries, so reading stops here.
                        if (!_xml.IsEmptyElement)
                        {                            				
                            while (_xml.Read())
                            {
                                if (_xml.NodeType == XmlNodeType.Element)
                                {
                                    // Check node for "text"
                                    switch (_xml.Name)
                                    {
                                        case "text":
                                            {                                        
                                                // Get text node                                                
                                                string key, text;
                                        
                                                key = _xml.GetAttribute("key");
	                                            text = _xml.GetAttribute("default");
	                                            // seekTranslation reads on to the end of this
	                                            // element, so the outer loop continues after it.
	                                            seekTranslation(key,text,_xml);	                                          			
                                           }break;
                                    }                
                                }
                            }  	                        
                        }                
                    }
                }
                catch (Exception ex )
                {
                }
            }

            /// <summary>
            /// Stores the translation for langCode, or the default text if no matching lang child
            /// exists. transDict must be non-null, so _langCode has to be set before loading. A
            /// later duplicate key overwrites an earlier one.
            /// </summary>
            static private void seekTranslation(string _key, string _text, XmlReader _xml)
            {       
                bool transFound = false;
                if(!_xml.IsEmptyElement)
                {
	                string parent = _xml.Name;
	 
	                while ( _xml.Read() )
	                {
		                if(_xml.NodeType == XmlNodeType.EndElement && 
			                _xml.Name == parent )
		                break;

		                // Node found?
		                if(_xml.NodeType==XmlNodeType.Element)
		                {
			                // Check node for "lang"
			                switch(_xml.Name)
			                {
				                case "lang" :
				            {
					                string lang,msgText;
					                lang    = _xml.GetAttribute("id");
					                msgText = _xml.GetAttribute("value");                                    
					                // langCode null never matches an id, so every entry falls back
					                // to its default text.
					                if(lang == langCode)
					                {
						                transFound = true;
						                transDict[_key] = msgText;
					                }
				            }
				            break;
			                }
		                }
	                }
                }

                // Also runs for a self-closing text element, which gets its default.
                if(!transFound)
	                transDict[_key]=_text;
            }

        #endregion
    }
}
