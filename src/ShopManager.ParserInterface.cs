using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Linq.Expressions;
using System.Reflection;
#pragma warning disable CS1591

using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.TempProductReservations;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.GlobalConstants;
using Quaretix.InShop.InShopModuleInterface;
using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.Misc;
using Quaretix.InShop.Misc.Exceptions;
using Quaretix.InShop.Modules;
using Quaretix.InShop.PerformanceCountersProvider;
using Quaretix.InShop.ShopManager.TempProductReservations;
using Quaretix.InShop.UrlMicropipeline;

namespace Quaretix.InShop.ShopManager
{
	/// <summary>
	/// Summary description for ShopManager.
	/// </summary>
	/// <remarks>
	/// </remarks>
	public partial class ShopManager : IDisposable, IBaseShopManager
	{
		#region Interface IAdvSMParser

		public InShopModuleParametersTable GetTagParams(object tagObject)
		{
			string tagName = null;
			var tagType = (Type)null;
			InShopModuleParametersTable paramsList = null;

			if (tagType == null) tagType = tagObject.GetType();

            #region  Vyloepnuti nebo vytvoreni vyrazu pro parser
            // The RPN expression table is shared through the page cache, so every tag on the same
            // page reuses expressions that are already compiled.
            if (_RPNTable == null)
			{
				_RPNTable = LoadDataFromPageCache("ShopManager.Parser.RPNTable") as Dictionary<int, RPNExpression>;
				if (_RPNTable == null)
				{
					_RPNTable = new Dictionary<int, RPNExpression>();
					SaveDataToPageCache("ShopManager.Parser.RPNTable", _RPNTable);
				}
			}
			#endregion

			// CurrentControl is set before parsing because parser expressions may refer to the
			// control being processed.
			CurrentControl = tagObject as System.Web.UI.Control;

			object value;
			Type type;
			Tag tagDefinition = null;
			TagPropertiesCollection tagProps = null;

			PropertyInfo[] pis;

			if (tagObject is IInShopAdvancedTag)
			{
				IInShopAdvancedTag advcTag = (IInShopAdvancedTag)tagObject;
				if (advcTag.GetAdvancedTagInfo() != null)
				{
					#region  Precteni informaci o parametrech, ktere pri neuvedeni v definici tagu maji nastavenou vychozi hodnotu
					try
					{
						tagDefinition = layoutModule.GetTag(tagType.Name);
						tagProps = tagDefinition.TagProperties;
					}
					catch (Exception err)
					{
						SetLastError(err);
					}
					#endregion
				}
			}


			pis = null;
			var doFilterProperties = true;
			//Zjistime jestli se maji ulozit i strukturovane parametry nebo jenom ne-strukturovane (test bude presnsejsi, zatim provadime jenom jako kontrolu)
			if (tagObject is IPropertyListProvider)
			{
				IPropertyListProvider lProvider = (IPropertyListProvider)tagObject;
				pis = lProvider.getProperties();
				doFilterProperties = false;
			}
			else
				pis = tagType.GetProperties();

			foreach (PropertyInfo pi in pis)
			{
				// Without a property list provider, class-typed properties other than string are
				// skipped. This keeps only value types and strings.
				if (doFilterProperties && pi.PropertyType.IsClass && pi.PropertyType != typeof(string))
					continue;

				try
				{
					// A getter that throws is treated as "no value", and the property is left out
					// of the table.
					value = pi.GetValue(tagObject, null);
					type = pi.PropertyType;
				}
				catch (System.Reflection.TargetInvocationException)
				{
					continue;
				}

				// A property still at its "unset" value takes the default value from the layout
				// tag definition, matched by exact case-sensitive name. Only the first matching
				// definition is used.
				if (tagProps != null &&
					HasDefaultValue(type, value))
				{
					//vybereme informace o parametru a pokusime se jej pouzit
					for (int i = 0; i < tagProps.Count; i++)
					{
						try
						{
							TagProperties pi2 = tagProps[i];
							if (pi.Name.Equals(pi2.Name, StringComparison.Ordinal))
							{
								//jestlize neni nacten aktivni profil, tak jej nactem
								if (businessCore.ActiveProfile == null)
									SetActiveProfileToBusinessCore(System.Web.HttpContext.Current.Request);
								type = pi2.Type;
								value = Convert.ChangeType(pi2.TagValue.Value, type);
								break;
							}
						}
						catch (Exception err)
						{
							// A failed conversion of a default value is recorded and skipped, and
							// the search goes on with the next definition entry. The property then
							// keeps its unset value.
							SetLastError(err);
						}
					}
				}
                if (value != null)
                {
                    bool storeParamValue = true;
                    bool isStringValue = false;
                    #region Parsing
                    if (value as string != null)
                    {
                        isStringValue = true;
                        string stringValue = (string)value;
                        storeParamValue = !string.IsNullOrEmpty(stringValue);

                        if (storeParamValue)
                        {
                            ParseType? parseVariant = this.getParseType(tagObject, tagType, pi);

                            bool hasPrefix = false;
                            bool useRawMode = false;
                            // In raw mode the whole value goes to the parser even without the
                            // "shop:" marker. Otherwise the marker is searched for,
                            // case-insensitively, only when the string is longer than the 5
                            // characters of the marker itself.
                            if(parseVariant.HasValue && parseVariant.Value == ParseType.RawMode)
                                useRawMode = true;
                            else if(stringValue.Length > 5)
                                hasPrefix = stringValue.IndexOf("shop:", StringComparison.OrdinalIgnoreCase) > -1;

                            if (hasPrefix || useRawMode)
                            {
                                object evalValue = value;
                                try
                                {
                                    Parser parser = new Parser(this, this._RPNTable);
                                    if (parseVariant.HasValue)
                                    {
                                        evalValue = parser.Parse(value, parseVariant.Value);
                                    }
                                    else
                                    {
                                        evalValue = parser.Parse(value);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (tagName == null)
                                        tagName = tagObject.GetType().Name;
                                    // The message names the attribute, its raw value and the tag
                                    // type, so a template error can be located. The parser
                                    // exception is kept as the inner exception.
                                    throw new Exception(string.Format("shop:{2} :: Error parsing attribute \"{0}\"=\"{1}\". Message: " + ex.Message, pi.Name, value, tagName), ex);
                                }
                                

                                // The parsed value is written back to the tag only when it changed
                                // or parsed to null. An unchanged result leaves the property
                                // alone.
                                if (evalValue == null || (!evalValue.Equals(value)))
                                {
                                    value = evalValue;
                                    SetPropertyValue(tagObject, pi, value);
                                }
                            }
                        }
                    }//Parsing
                    #endregion
                    if (paramsList == null)
                        paramsList = new InShopModuleParametersTable();
                    object paramValue = value;
                    // A converted copy is stored when the value is null or DBNull, when a string
                    // was read from a non-string property, or when the runtime type differs from
                    // the declared type. An int property stays an int in the table even though it
                    // went through the string branch.
                    if ((paramValue == null) || paramValue == System.DBNull.Value || (type != typeof(string) && isStringValue) || ((!isStringValue) && type != paramValue.GetType()))
                        paramValue = ConvertToSystemType(value, type);

                    // Empty strings are never stored, so EvalParameterValue falls back to its
                    // default value for them.
                    if (storeParamValue)
                    {
                        paramsList.Add(pi.Name, paramValue);
                    }
                }
			}
			if (paramsList == null)
				paramsList = new InShopModuleParametersTable();
			// The key "tagobject" is always added. Even a tag with no stored properties returns a
			// non-empty table.
			paramsList.Add("tagobject", tagObject);
			return paramsList;
		}//GetTagParams

        private ParseType? getParseType(object tagObject, Type tagType, PropertyInfo pi)
        {
            Type handlerType = tagType;
            string parseTypeKey = handlerType.Name + "." + pi.Name;

            ParseType? result = null;
            // The cache also holds null results, so properties with no parse type skip the
            // attribute lookup after the first call. The key is the tag type name plus the
            // property name; two tag types with the same short name share one entry.
            if (_parseTypeForTagProperties.TryGetValue(parseTypeKey, out result))
                return result;

            ParsingTypeAttribute prmAttr = null;

            prmAttr = (ParsingTypeAttribute)Attribute.GetCustomAttribute(pi, typeof(ParsingTypeAttribute));
			
            // A "Text" property on a "head" tag with no attribute is forced to Standard parsing.
            // An explicit ParsingTypeAttribute still wins, because it is checked next.
            if (prmAttr == null && string.Compare(pi.Name, "text", ignoreCase: true) == 0) //exists, but simple default - check if it's not breaking anything in the meantime
            {
                string typeName = tagType.Name;
                if (string.Compare(typeName, "head", ignoreCase: true) == 0)
                    result = ParseType.Standard; //we don't want to have unintended side effects on the text area
            }
            
            //everything else is optional - the default parse method is to search for shop: occurences and call parser evaluation for encapsulated expressions			
            if(prmAttr != null) //conversion
            {
                result = prmAttr.ParseType;
            }

            //attempt to persist data
            _parseTypeForTagProperties.TryAdd(parseTypeKey, result);

            return result;
        }

		public object EvalParameterValue(InShopModuleParametersTable parameters, string paramName, Type type, object defaultValue)
		{
			// A missing key and a null value both give defaultValue.
			if (!parameters.ContainsKey(paramName))
				return defaultValue;
			object value = ((Hashtable)parameters)[paramName];
			if (value == null)
				return defaultValue;
			// A boxed int or double that already matches the requested type is returned without
			// conversion.
			if (value as int? != null && type == typeof(int))
			{
				return (int)value;
			}
			else if (value as double? != null && type == typeof(double))
			{
				return (double)value;
			}
			else if (value.GetType() == type)
			{
				return value;
			}
			else if (type == typeof(string))
				return value.ToString();
			else if (value is string)
			{
				string strValue = value.ToString();
				// An empty string gives defaultValue, not 0 or false.
				if (string.IsNullOrEmpty(strValue))
					return defaultValue;
				else if (type == typeof(double) && Double.TryParse(strValue, out double dValue))
					return dValue;
				else if (type == typeof(int) && Int32.TryParse(strValue, out int iValue))
					return iValue;
				else if (type == typeof(bool) && Boolean.TryParse(strValue, out bool bValue))
					return bValue;
				else
				{
					// Strings that do not parse as the plain type are evaluated as parser
					// expressions, and the result is then converted to the requested type.
					IInshopParser parser = GetParser(this.infrastructure);

					object evalValue = parser.Parse(strValue);
					evalValue = ConvertToSystemType(evalValue, type);
					return evalValue;
				}
			}
			else
			{
				object cValue = ConvertToSystemType(value, type);
				return cValue;
			}
			 
		}

        /// <summary>
        /// returns parsing type
        /// </summary>
        /// <param name="tagName"></param>
        /// <param name="paramName"></param>
        /// <returns></returns>
        public Quaretix.InShop.Modules.ParseType GetTagParameterParsingType(string tagName, string paramName)
        {
            Quaretix.InShop.Modules.ParseType pType = moduleManager.GetTagParameterParsingType(tagName, paramName);
            return pType;
        }

		/// <summary>
		/// Assigns properties from parameteres to target business object
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="objPrefix"></param>
		/// <param name="parameters"></param>
		public void AssignPropsFromParams(object obj, string objPrefix, InShopModuleParametersTable parameters)
		{
			if (parameters.Count != 0)
			{
				bool checkForTaxIdChange = false;
				string taxID = String.Empty;
				if (obj is Address)
				{
					checkForTaxIdChange = true;
					// The tax ID is captured before assignment so that a change can be detected
					// afterwards.
					taxID = (obj as Address).TaxID;
				}
				if (obj is Firm)
				{
					checkForTaxIdChange = true;
					taxID = (obj as Firm).TaxID;
				}

				IDictionaryEnumerator pasi = ((Hashtable)parameters).GetEnumerator();
				string[] parsedKey = new string[2];
				while (pasi.MoveNext())
				{
					// Keys are split at the last dot. For example, "Address.Street.Name" gives the
					// prefix "Address.Street" and the property "Name". Keys without a dot are
					// ignored.
					int lpi = pasi.Key.ToString().LastIndexOf('.');
					if (lpi == -1) continue;

					parsedKey[0] = pasi.Key.ToString().Substring(0, lpi);
					parsedKey[1] = pasi.Key.ToString().Substring(lpi + 1);

					// Prefixes are compared case-insensitively. Property names are also matched
					// case-insensitively by SetPropertyValue.
					if (objPrefix.ToLower().CompareTo(parsedKey[0].ToLower()) == 0)
						SetPropertyValue(obj, parsedKey[1], pasi.Value);
				}
				if (checkForTaxIdChange)
				{
					string newTaxID = string.Empty;
					if (obj is Address)
					{
						Address addr = obj as Address;
						newTaxID = addr.TaxID;
						// If the tax ID changed, the earlier verification no longer applies, so
						// the verification flags are reset to unverified.
						if (newTaxID != taxID)
						{
							addr.TaxPayerVerification = 0;
							addr.TaxIDVerificationState = EnumTaxIDVerificationState.NotVerifiedIn;
						}
					}
					if (obj is Firm)
					{
						Firm firm = obj as Firm;
						newTaxID = firm.TaxID;
						if (newTaxID != taxID)
						{
							firm.TaxPayerVerification = 0;
							firm.TaxIDVerificationState = EnumTaxIDVerificationState.NotVerifiedIn;
						}
					}
				}
			}
		}

		/// <summary>
		/// Updates the specified parameters table with properties of object
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="objPrefix"></param>
		/// <param name="parameters"></param>
		/// <param name="withChildObjects"></param>
		public void AssignPropsToParams(object obj, string objPrefix, InShopModuleParametersTable parameters, bool withChildObjects)
		{
			Debug.Assert(parameters != null, "Parameters table is null!");

			PropertyInfo[] pis = obj.GetType().GetProperties();
			foreach (PropertyInfo pi in pis)
			{
                // Read-only and write-only properties are skipped, including child objects, so
                // that they could not be assigned back from the parameters.
                if (!pi.CanWrite || !pi.CanRead) // probehne v rekurzi, nema cenu to resit na vice mistech
                {
                    continue;
                }
				string propName = objPrefix;
				if (!string.IsNullOrEmpty(propName)) propName += ".";
				propName += pi.Name;
                // Business-object children are flattened recursively under a dotted prefix, for
                // example "Order.Address.City". Null children are skipped.
                if (pi.PropertyType.IsClass && pi.PropertyType.IsSubclassOf(typeof(BaseBusinessObject)))
                {
                    if (withChildObjects)
                    {
                        BaseBusinessObject childObject = pi.GetValue(obj, null) as BaseBusinessObject;
                        if (childObject != null)
                        {
                            this.AssignPropsToParams(childObject, propName, parameters, withChildObjects);
                        }
                    }
                }
                else if (pi.PropertyType.IsValueType || pi.PropertyType == typeof(string))
                {
                    object val = pi.GetValue(obj, null);
                    if (val != null)
                    {
                        bool isDefaultValue = false;
                        // Int32.MinValue and a short value of 0 mean "not set", so they are left
                        // out of the table.
                        if (val is int && ((int)val) == Int32.MinValue)
                            isDefaultValue = true;
                        else if (val is short && ((short)val) == 0)
                            isDefaultValue = true;
                        
                        if (!isDefaultValue)
                            parameters.Add(propName, val);
                    }
                }
            }
		}//AssignPropsToParams

		/// <summary>
		/// Updates the specified parameters table with properties of object
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="objPrefix"></param>
		/// <param name="parameters"></param>
		/// <param name="properties"></param>
		public void AssignPropsToParams(BaseBusinessObject obj, string objPrefix, InShopModuleParametersTable parameters, string[] properties)
		{
			Debug.Assert(parameters != null, "Parameters table is null!");

			foreach(string prop in properties)
			{
                string propName = objPrefix;
                if (!string.IsNullOrEmpty(propName)) 
                    propName += ".";
                propName = propName + prop;
                // Values are read through BaseBusinessObject.GetValue, so the names listed in
                // properties must be ones that GetValue accepts.
                object val = obj.GetValue(prop);
                if (val != null)
                {
                    bool isDefaultValue = false;
                    if (val is int && ((int)val) == Int32.MinValue)
                        isDefaultValue = true;
                    else if (val is short && ((short)val) == 0)
                        isDefaultValue = true;
                    else if (val is string && ((string)val) == string.Empty)
                        isDefaultValue = true;
                    if (!isDefaultValue)
                        parameters.Add(propName, val);
                }
            }
		}
		#region setPropertyValue, getPropertyValue
		private object GetPropertyValue(object parentObject, string name)
		{
			object val = null;
			Type parentType = parentObject.GetType();
			// The lookup ignores case. A property that is missing or has no getter throws
			// EPropertyNotFound and does not return null.
			PropertyInfo pInfo = parentType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
			if (pInfo != null && pInfo.CanRead)
				val = pInfo.GetValue(parentObject, null);
			else
				throw new EPropertyNotFound();

			return val;
		}//getPropertyValue

		/// <summary>
		/// Sets property to objects object
		/// </summary>
		/// <param name="parentObj"></param>
		/// <param name="name"></param>
		/// <param name="propertyValue"></param>
		public void SetPropertyValue(object parentObj, string name, object propertyValue)
		{
			Type parentType = parentObj.GetType();
			PropertyInfo pInfo = parentType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
			// An unknown property name is silently ignored.
			if (pInfo != null)
				SetPropertyValue(parentObj, pInfo, propertyValue);
		}//setPropertyValue

		public void SetPropertyValue(object parentObj, PropertyInfo pInfo, object propertyValue)
		{
			if (pInfo != null)
			{
				try
				{
					object val = propertyValue;
					// Conversion runs only when the value is null, DBNull or of a different
					// runtime type. Any conversion or setter failure is swallowed, and the
					// property keeps its old value.
					if (val == null || val == System.DBNull.Value || pInfo.PropertyType != val.GetType())
						val = ConvertToSystemType(propertyValue, pInfo.PropertyType);
					pInfo.SetValue(parentObj, val, null);					
				}
				catch { }
			}
		}//setPropertyValue



		#endregion

		#region Precomplation
		/// <summary>
		/// Podpora pro pretizeni tagu v pripade ze je na strance pouzit v libovolne verzi InShopAdvancedManager.cs
		/// </summary>
		public InShopTagPrecompilationResult TagPrecompilationResult { get; set; }

		#region Helpers
		private bool HasDefaultValue(Type propertyType, object propertyValue)
		{
			bool retVal = false;

			if (propertyType.Equals(typeof(string)))
			{
				// For strings, null and "" both count as unset.
				if ((propertyValue == null) || ((string)propertyValue) == "")
					retVal = true;
			}
			else if (propertyType.Equals(typeof(int)))
			{
				// For int properties, Int32.MinValue is the unset marker. A boxed null here would
				// throw.
				if (((int)propertyValue) == Int32.MinValue)
					retVal = true;
			}
			else if (propertyType.Equals(typeof(InShopBoolean)))
			{
				// For InShopBoolean properties, -1 is the unset marker.
				if (((int)(InShopBoolean)propertyValue) == -1)
					retVal = true;
			}

			return retVal;
		}//hasDefaultValue

		/// <summary>
		/// Converts value from the property table to parameter value according to paramWrappers.xml
		/// </summary>
		/// <param name="propertyValue">Instance of the property to be converted</param>
		/// <param name="propertyType">Required type of the property.</param>
		/// <returns>Converted points instance</returns>
		public object ConvertToSystemType(object propertyValue, Type propertyType)
		{
			object retVal = propertyValue;

			//kontrola enumu
			if (propertyType.IsEnum)
			{
				// Enums are built from their underlying value, so a value that is not defined in
				// the enum is still accepted.
				retVal = Enum.ToObject(propertyType, propertyValue);
				return retVal;
			}

			#region Specialni prevody (pole, string)
			//prekonvertovani vstupu do stringu
			if (propertyType == typeof(string))
			{
				if (propertyValue != null && propertyValue is string) return (string)propertyValue;
			}
			else if (propertyType == typeof(string[]))
			{
				//pozadovany typ je pole stringu
				if (propertyValue != null)
				{
					//pokud je zadani polem stringu, vratime to samy
					if (propertyValue is string[]) return (string[])propertyValue;
					//jinak pokud je zadani retezcem, pouzijeme split na ; na zjistesni pole stringu
					else if (propertyValue is string)
					{
						string s2 = (string)propertyValue;
						// For example, "a;b;;c" becomes {"a", "b", "", "c"}, with empty entries
						// kept.
						return s2.Split(';');
					}
				}
			}


			#endregion
            TypeCode tc = Type.GetTypeCode(propertyType);
			switch (tc)
			{
				case TypeCode.Boolean:
					try
					{
						if (propertyValue != null && propertyValue is bool) return (bool)propertyValue;
						// A null value throws inside the try and is swallowed, so null is returned
						// unchanged. DBNull and "" become false.
						if (propertyValue == System.DBNull.Value || propertyValue.ToString() == string.Empty)
							retVal = false;
						else
						{
							//pokud je jedna sekvence znaku, pak je vse co je ruzne od true, jedna, on ci ciste hodnota true pozitivni, jinak negativni
							string s = propertyValue.ToString().ToLower();
							// Only "true", "1" and "on" are true, in any letter case. Every other
							// string, such as "yes", is false.
							retVal = (s.CompareTo("true") == 0 || s.CompareTo("1") == 0 || s.CompareTo("on") == 0) ? true : false;
						}
					}
					catch { }
					break;
				case TypeCode.Byte:
					try
					{
						// For numeric types and DateTime, DBNull and "" become zero or
						// DateTime.MinValue. Values that cannot be converted fall through the
						// empty catch and are returned as given.
						if (propertyValue == System.DBNull.Value || propertyValue.ToString() == string.Empty)
							retVal = (Byte)0;
						else
							retVal = System.Convert.ToByte(propertyValue);
					}
					catch { }
					break;
				case TypeCode.DateTime:
					try
					{
						if (propertyValue == System.DBNull.Value || propertyValue.ToString() == string.Empty)
							retVal = DateTime.MinValue;
						else
							retVal = System.Convert.ToDateTime(propertyValue);
					}
					catch { }
					break;
				case TypeCode.Single:
					try
					{
						if (propertyValue != null && propertyValue is float) return (float)propertyValue;                        
                        if (propertyValue == System.DBNull.Value || propertyValue.ToString() == string.Empty)
							retVal = (Single)0.0f;
						else
                        {
                            retVal = (Single)System.Convert.ToSingle(propertyValue);
						}
					}
					catch { }
					break;
				case TypeCode.Double:
					try
					{
						if (propertyValue != null && propertyValue is double) return (double)propertyValue;
						if (propertyValue == System.DBNull.Value || propertyValue.ToString() == string.Empty)
							retVal = (Double)0.0;
						else
                            retVal = (double)System.Convert.ToDouble(propertyValue);
					}
					catch { }
					break;
				case TypeCode.Int16:
					try
					{
						if (propertyValue == System.DBNull.Value || propertyValue.ToString() == string.Empty)
							retVal = (Int16)0;
						else
                            retVal = System.Convert.ToInt16(propertyValue);
					}
					catch { }
					break;
				case TypeCode.Int32:
					try
					{
						if (propertyValue != null && propertyValue is int) return (int)propertyValue;
						if (propertyValue == System.DBNull.Value || propertyValue.ToString() == string.Empty)
							retVal = (Int32)0;
						else
                            retVal = System.Convert.ToInt32(propertyValue);
					}
					catch { }
					break;
				case TypeCode.Int64:
					try
					{
						// Only a boxed int gets the fast path. A boxed long goes through
						// Convert.ToInt64.
						if (propertyValue != null && propertyValue is int) return (long)(int)propertyValue;
						if (propertyValue == System.DBNull.Value || propertyValue.ToString() == string.Empty)
							retVal = (Int64)0;
						else
                            retVal = System.Convert.ToInt64(propertyValue);
					}
					catch { }
					break;
				case TypeCode.String:
					try
					{
						if (propertyValue != null && propertyValue is string) return (string)propertyValue;
						// DBNull becomes an empty string. Any other value is converted with
						// Convert.ToString.
						if (propertyValue == System.DBNull.Value)
							retVal = string.Empty;
						else
							retVal = System.Convert.ToString(propertyValue);
					}
					catch { }
					break;
				//paramWrappers.xml doesn t contain this type, but it is possible
				case TypeCode.UInt32:
					try
					{
						if (propertyValue == System.DBNull.Value || propertyValue.ToString() == string.Empty)
							retVal = (UInt32)0;
						else
							retVal = System.Convert.ToUInt32(propertyValue);
					}
					catch { }
					break;
				default:
					break;
			}

			// Types with no case, such as decimal, are returned unchanged.
			return retVal;
		}
		#endregion

		#endregion

		#endregion

		#region Metody definovane v IBaseShopManager
		#region Usefule methods
        /// <summary>
        /// Provadi spravne prevody pro vytvoreni friendly url. Pokud MRU neexistuje, pak nepopsane parametry pouzije k vytvoreni standardni url
        /// pro pozadovanou action.
        /// </summary>
        /// <param name="SM"></param>
        /// <param name="product"></param>
        /// <param name="action"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static string CreateFriendlyUrl(ShopManager SM, SelectedProduct product, string action, Hashtable parameters)
        {
            string url = string.Empty;
            IFriendlyURLManager manager = FriendlyURLManagerAccessor.Current;
            if (manager != null)
            {
                if (product != null && SM != null)
                {
                    // If friendly URL creation fails, the result is cleared so that the plain
                    // action URL is built instead.
                    if (!manager.CreateFriendlyURLForObject((ISObjectBase)product.Product, true, parameters, null, SM.Infrastructure, true, out url))
                        url = null;
                }
            }
            if (string.IsNullOrEmpty(url))
            {
                UrlBuilder builder = new UrlBuilder(action, parameters, true);
                url = builder.EncodedUrl;
            }
            return url;
        }

        /// <summary>
        /// Provadi spravne prevody pro vytvoreni friendly url. Pokud MRU neexistuje, pak nepopsane parametry pouzije k vytvoreni standardni url
        /// pro pozadovanou action.
        /// </summary>
        /// <param name="SM"></param>
        /// <param name="level"></param>
        /// <param name="action"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static string CreateFriendlyUrl(ShopManager SM, Level level, string action, Hashtable parameters)
        {
            string url = string.Empty;
            IFriendlyURLManager manager = FriendlyURLManagerAccessor.Current;
            if (manager != null)
            {
                // Unlike the product overload, SM is not checked for null here.
                if (!manager.CreateFriendlyURLForObject(level, true, parameters, null, SM.Infrastructure, true, out url))
                    url = null;
            }
            if (string.IsNullOrEmpty(url))
            {
                UrlBuilder builder = new UrlBuilder(action, parameters, true);
                url = builder.EncodedUrl;
            }
            return url;
        }

        #endregion

        #region Data in shoping cart
        /// <summary>
        /// Indicates whether current instance of shop supports cart data. Please note that exception is thrown in
        /// GetCartData, SetCartData, SetCartDataSet and SetCartDataSetTemp methods, when the IsCartDataSupported is false.
        /// </summary>
        /// <returns>True, when intance supports cart data (only if implmentation of InShop supports this functionality),
        ///          False otherwise.</returns>
        public static bool IsCartDataSupported
        {
            get
            {
                if (!_IsCartDataSupported.HasValue)
                {
                    // The setting is read once and cached statically for the process. It defaults
                    // to true.
                    _IsCartDataSupported = getWebConfigValue("ShoppingCart.CartDataSupported", true);
                }
                return _IsCartDataSupported.Value;
            }
        }

        /// <summary>
        /// Gets the specified cart data by its name
        /// </summary>
        /// <param name="name">Name of the data</param>
        /// <returns>Data associated with specified name on successful operation, null otherwise.</returns>
        public string GetCartData(string name)
        {
            if (!IsCartDataSupported)
                return null;
            //docasne upravime, aby se vratil jenom string - tato metoda se v sablonech nepouziva (pouzije se pri upgrade InShop assemblies na site)
            InShopModuleParametersTable pars = new InShopModuleParametersTable();
            // Single values are read through the "Data-" property prefix.
            pars.Add("Property", "Data-" + name);
            // JSON output is turned off so that GetCart returns a plain string. The previous mode
            // is restored in the finally block, even if an exception is thrown.
            bool jsonResult = this._jsonResult;
            this._jsonResult = false;
            try
            {
                return ProcessTag("GetCart", pars) as string;
            }
            finally
            {
                this._jsonResult = jsonResult;
            }
        }
        /// <summary>
        /// Saves specific data to the shopping cart. Old data will be overwritten.
        /// </summary>
        /// <param name="name">Name of the data to be stored</param>
        /// <param name="value">Value to be stored</param>
        /// <param name="validForDays">Number of days the data is to valid. Can be empty (data will be valid until shopping cart exists).
        /// Must be in range 0 - 7305 days when specified.</param>
        public void SetCartData(string name, string value, int? validForDays)
        {
            SetCartData(name, value, validForDays, true);
        }
        /// <summary>
        /// Saves specific data to the shopping cart. Old data will be overwritten.
        /// </summary>
        /// <param name="name">Name of the data to be stored</param>
        /// <param name="value">Value to be stored</param>
        /// <param name="validForDays">Number of days the data is to valid. Can be empty (data will be valid until shopping cart exists).
        /// Must be in range 0 - 7305 days when specified.</param>
        /// <param name="save">True, if the data will be saved to the cart immedatelly. Otherwise, they will be saved in memory only and
        /// will be written to database on a next occassion (i.e. open/close cart, etc.)</param>
        public void SetCartData(string name, string value, int? validForDays, bool save)
        {
            if (!IsCartDataSupported)
                return;
            InShopModuleParametersTable pars = new InShopModuleParametersTable();
            pars.Add("name", name);
            pars.Add("value", value);
            if (validForDays.HasValue)
                pars.Add("validfordays", validForDays.Value);
            // Errors while storing or saving are swallowed, so a cart-data failure never stops the
            // request. The temporary variants let errors propagate.
            try
            {
                this.ProcessTag("SetCartData", pars);
                if (save)
                    this.ProcessTag("SaveUpdatedCart", new Quaretix.InShop.Modules.InShopModuleParametersTable());
            }
            catch (Exception)
            {
                //ztratime chybu pro uzivatele k preneseni pozadavku dal (jedna se o data v kosiku - ne nutne)
            }
        }

        /// <summary>
        /// Saves specific data to the shopping cart. Old data will be overwritten.
        /// </summary>
        /// <param name="name">Name of the data to be stored</param>
        /// <param name="value">Value to be stored</param>
        /// <param name="validForMinutes">Number of minutes the data is valid. Values not greater than zero mean 5 minutes.</param>
        public void SetTempCartData(string name, string value, int validForMinutes)
        {
            SetTempCartData(name, value, validForMinutes, true);
        }
        /// <summary>
        /// Saves specific data to the shopping cart. Old data will be overwritten.
        /// </summary>
        /// <param name="name">Name of the data to be stored</param>
        /// <param name="value">Value to be stored</param>
        /// <param name="validForMinutes">Number of minutes the data is valid. Values not greater than zero mean 5 minutes.</param>
        /// <param name="save">True, if the data will be saved to the cart immedatelly. Otherwise, they will be saved in memory only and
        /// will be written to database on a next occassion (i.e. open/close cart, etc.)</param>
        public void SetTempCartData(string name, string value, int validForMinutes, bool save)
        {
            if (!IsCartDataSupported)
                return;
            // A value of zero or less becomes 5 minutes.
            if (validForMinutes <= 0)
                validForMinutes = 5; // explicitne zastavime default na maximalne 5 minut jako default
            InShopModuleParametersTable pars = new InShopModuleParametersTable();
            pars.Add("name", name);
            pars.Add("value", value);
            pars.Add("validforminutes", validForMinutes);
            this.ProcessTag("SetCartData", pars);
            if (save)
                this.ProcessTag("SaveUpdatedCart", new Quaretix.InShop.Modules.InShopModuleParametersTable());
        }

        /// <summary>
        /// Saves specific subset of data to the shopping cart. Already existing data will be lost in shop's session, if they start with the
        /// specified prefix. Others will be untouched.
        /// </summary>
        /// <param name="prefix">Prefix to be used for identifying the data.</param>
        /// <param name="data">The data to be stored.</param>
        /// <param name="validForDays">Number of days the data is to valid. Can be empty (data will be valid until shopping cart exists).
        /// Must be in range 0 - 7305 days when specified.</param>
        public void SetCartData(string prefix, Dictionary<string, string> data, int? validForDays)
        {
            SetCartData(prefix, data, validForDays, true);
        }
        /// <summary>
        /// Saves specific subset of data to the shopping cart. Already existing data will be lost in shop's session, if they start with the
        /// specified prefix. Others will be untouched.
        /// </summary>
        /// <param name="prefix">Prefix to be used for identifying the data.</param>
        /// <param name="data">The data to be stored.</param>
        /// <param name="validForDays">Number of days the data is to valid. Can be empty (data will be valid until shopping cart exists).
        /// Must be in range 0 - 7305 days when specified.</param>
        /// <param name="save">True, if the data will be saved to the cart immedatelly. Otherwise, they will be saved in memory only and
        /// will be written to database on a next occassion (i.e. open/close cart, etc.)</param>
        public void SetCartData(string prefix, Dictionary<string, string> data, int? validForDays, bool save)
        {
            SetCartData(prefix, data, validForDays, save, false);
        }
        /// <summary>
        /// Saves specific subset of data to the shopping cart. Already existing data will be lost in shop's session, if they start with the
        /// specified prefix. Others will be untouched.
        /// </summary>
        /// <param name="prefix">Prefix to be used for identifying the data.</param>
        /// <param name="data">The data to be stored.</param>
        /// <param name="validForDays">Number of days the data is to valid. Can be empty (data will be valid until shopping cart exists).
        /// Must be in range 0 - 7305 days when specified.</param>
        /// <param name="save">True, if the data will be saved to the cart immedatelly. Otherwise, they will be saved in memory only and
        /// will be written to database on a next occassion (i.e. open/close cart, etc.)</param>
        /// <param name="clearExisting">True, if the datasets already saved for the specified prefix will be removed, otherwise the items will be merged</param>
        public void SetCartData(string prefix, Dictionary<string, string> data, int? validForDays, bool save, bool clearExisting)
        {
            if (!IsCartDataSupported)
                return;
            InShopModuleParametersTable pars = new InShopModuleParametersTable();
            pars.Add("prefix", prefix);
            pars.Add("data", data);
            pars.Add("clearExisting", clearExisting);
            if (validForDays.HasValue)
                pars.Add("validfordays", validForDays.Value);
            this.ProcessTag("SetCartDataSet", pars);
            if (save)
                this.ProcessTag("SaveUpdatedCart", new Quaretix.InShop.Modules.InShopModuleParametersTable());
        }

        /// <summary>
        /// Saves specific subset of data to the shopping cart. Already existing data will be lost in shop's session, if they start with the
        /// specified prefix. Others will be untouched.
        /// </summary>
        /// <param name="prefix">Prefix to be used for identifying the data.</param>
        /// <param name="data">The data to be stored.</param>
        /// <param name="validForMinutes">Number of minutes the data is valid. Values not greater than zero mean 5 minutes.</param>
        public void SetTempCartData(string prefix, Dictionary<string, string> data, int validForMinutes)
        {
            SetTempCartData(prefix, data, validForMinutes, true);
        }
        /// <summary>
        /// Saves specific subset of data to the shopping cart. Already existing data will be lost in shop's session, if they start with the
        /// specified prefix. Others will be untouched.
        /// </summary>
        /// <param name="prefix">Prefix to be used for identifying the data.</param>
        /// <param name="data">The data to be stored.</param>
        /// <param name="validForMinutes">Number of minutes the data is valid. Values not greater than zero mean 5 minutes.</param>
        /// <param name="save">True, if the data will be saved to the cart immedatelly. Otherwise, they will be saved in memory only and
        /// will be written to database on a next occassion (i.e. open/close cart, etc.)</param>
        public void SetTempCartData(string prefix, Dictionary<string, string> data, int validForMinutes, bool save)
        {
            SetTempCartData(prefix, data, validForMinutes, save, false);
        }
        /// <summary>
        /// Saves specific subset of data to the shopping cart. Already existing data will be lost in shop's session, if they start with the
        /// specified prefix. Others will be untouched.
        /// </summary>
        /// <param name="prefix">Prefix to be used for identifying the data.</param>
        /// <param name="data">The data to be stored.</param>
        /// <param name="validForMinutes">Number of minutes the data is valid. Values not greater than zero mean 5 minutes.</param>
        /// <param name="save">True, if the data will be saved to the cart immedatelly. Otherwise, they will be saved in memory only and
        /// will be written to database on a next occassion (i.e. open/close cart, etc.)</param>
        /// <param name="clearExisting">True, if the datasets already saved for the specified prefix will be removed, otherwise the items will be merged</param>
        public void SetTempCartData(string prefix, Dictionary<string, string> data, int validForMinutes, bool save, bool clearExisting)
        {
            if (!IsCartDataSupported)
                return;
            Dictionary<string, string> existingData = null;
            // The existing set is read before the prefix gets its trailing dot, and its keys are
            // compared with the unprefixed names in data.
            if (clearExisting)
                existingData = this.GetCartDataSetInternal(prefix, true);
            // "promo" becomes "promo.", so stored names look like "promo.code".
            if (!string.IsNullOrEmpty(prefix) && !prefix.EndsWith("."))
                prefix = prefix + ".";
            if (validForMinutes <= 0)
                validForMinutes = 5; // explicitne zastavime default na maximalne 5 minut jako default

            foreach (string name in data.Keys)
            {
                InShopModuleParametersTable pars = new InShopModuleParametersTable();
                string n = name;
                if (!string.IsNullOrEmpty(prefix))
                {
                    n = prefix + name;
                }
                pars.Add("name", n);
                string v = data[name];
                pars.Add("value", v);
                pars.Add("validforminutes", validForMinutes);

                this.ProcessTag("SetCartData", pars);
                // Names that are rewritten are removed from the list of entries to clear. What is
                // left is old data that is no longer present.
                if (existingData != null && existingData.ContainsKey(name))
                    existingData.Remove(name);
            }
            if (clearExisting && existingData != null)
            {
                foreach (string name in existingData.Keys)
                {
                    InShopModuleParametersTable pars = new InShopModuleParametersTable();
                    string n = name;
                    if (!string.IsNullOrEmpty(prefix))
                        n = prefix + name;
                    pars.Add("name", n);
                    // A null value is what clears an entry that is left over.
                    pars.Add("value", null);

                    this.ProcessTag("SetCartData", pars);
                }
            }
            // Nothing is saved to the database until every write and clear has run.
            if(save)
                this.ProcessTag("SaveUpdatedCart", new Quaretix.InShop.Modules.InShopModuleParametersTable());
        }

        /// <summary>
        /// Gets the specific subset of data from the shopping cart specified by the given prefix.
        /// Prefix can be ommited when getting the whole different sets (like prefix is ommited when getting data using the #GetCartData
        /// method).
        /// </summary>
        /// <param name="prefix">Prefix to be used for identifying the data.</param>
        /// <returns>Dictionary containing name/value pairs of the specified set.</returns>
        public Dictionary<string, string> GetCartDataSet(string prefix)
        {
            return this.GetCartDataSetInternal(prefix, false);
        }
        private Dictionary<string, string> GetCartDataSetInternal(string prefix, bool internalCall)
        {
            if (!IsCartDataSupported)
            {
                return new Dictionary<string, string>();
            }
            InShopModuleParametersTable pars = new InShopModuleParametersTable();
            // Sets are read through the "dataset-" property prefix. A null prefix gives
            // "dataset-".
            pars.Add("Property", "dataset-" + prefix);
            // Internal reads are marked as private calls.
            pars.PrivateCall = internalCall;

            // Null is returned if GetCart gives something other than a dictionary.
            Dictionary<string, string> result = this.ProcessTag("GetCart", pars) as Dictionary<string, string>;
            return result;
        }
        #endregion

        #region Data for temporary reservation of the product
        /// <summary>
        /// Gets flag indicating whether the temporary product reservations are globally enabled in the system. Note that temporary
        /// reservations can be disabled for a particular product and/or user and cartItem properties.
        /// </summary>
        public bool TempProductReservationsEnabled
        {
            get
            {
                if (!_TempReservationsEnabled.HasValue)
                    _TempReservationsEnabled = getWebConfigValue("ShoppingCart.TempProductReservations.Enabled", true);
                // Both the web.config switch and the business settings must be on.
                return _TempReservationsEnabled.Value && this.businessCore.TempProductReservationsSettings.Enabled;
            }
        }
        /// <summary>
        /// Gets or sets the current rendering(processing) web control (usefull when ProcessControl is triggered inside some other control rendering)
        /// </summary>
        public WebControl RenderingCollectionTag
        {
            get;
            set;
        }
        /// <summary>
        /// Determines whether the temporary reservation is required based on the product properties, user properties, InShop configuration, etc.
        /// </summary>
        /// <param name="product">Product to check requirement for the temporary reservation for.</param>
        /// <returns></returns>
        public bool IsTempProductReservationRequired(Product product)
        {
            SelectedProduct sProduct = new SelectedProduct(this.BusinessCore, product);
            return IsTempProductReservationRequired(sProduct);
        }
        /// <summary>
        /// Determines whether the temporary reservation is required based on the product properties, user properties, InShop configuration, etc.
        /// </summary>
        /// <param name="product">Product to check requirement for the temporary reservation for.</param>
        /// <returns></returns>
        public bool IsTempProductReservationRequired(SelectedProduct product)
        {
            if (this.TempProductReservationsEnabled)
            {
                // A non-null setting for this user and product means a reservation is required.
                TempProductReservationsSetting setting = this.businessCore.TempProductReservationsSettings.GetSetting(this.businessCore.UserSession.UserAccount, product);
                if (setting == null)
                    return false;
                else
                    return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Gets a flag indicating whether a temporary product reservation is alive for the specified cartItem.
        /// </summary>
        /// <param name="cartItem">A cartItem to check for existsing temporary product reservation.</param>
        /// <returns>True, when there is a valid temporary product reservation for this cart item, false otherwise.</returns>
        public bool HasValidTempProductReservation(ICartItem cartItem)
        {
            ProductReservationList list = null;
			// Only reservations already in the loaded table are found. A cart item whose product
			// is missing counts as having no reservation.
			if (_ProductsTempReservationsTable.TryGetValue(cartItem.Product.IDProduct, out list))
			{
				ProductReservation r = null;
				if (list.TryGetValue(cartItem.IDCartItem, out r))
				{
					return r.IsValid();
				}
			}
			return false;
        }
        /// <summary>
        /// Gets the date and time when the temporary reservation for a specified cartItem expires, or null if such a reservation cannot be found.
        /// </summary>
        /// <param name="cartItem">A cartItem to get the valid to timestamp for.</param>
        /// <returns>Timestamp of when the temporary reservavion expires, null when such a reservation cannot be found.</returns>
        public DateTime? GetTempProductReservationValidTo(ICartItem cartItem)
        {
			ProductReservationList list = null;
			if (_ProductsTempReservationsTable.TryGetValue(cartItem.Product.IDProduct, out list))
			{
				ProductReservation r = null;
				if (list.TryGetValue(cartItem.IDCartItem, out r))
				{
					// An expired reservation gives null, the same as a missing one.
					if (r.IsValid())
						return r.ValidTo;
				}
			}
			return null;
		}

        private static IProductReservationTransaction createNewProductReservationTransaction()
        {
            return new ProductReservationTransaction();
        }
        /// <summary>
        /// Creates a new instance of a temporary reservation transaction object, or null when temporary reservations are disabled.
        /// </summary>
        /// <returns>Empty transaction object, or null when temporary reservations are disabled.</returns>
        public IProductReservationTransaction CreateNewProductReservationTransaction()
        {
            // Returns null when reservations are disabled, so callers must check for null.
            if (this.TempProductReservationsEnabled)
                return createNewProductReservationTransaction();
            else
                return null;
        }
        #region Performance support
        /// <summary>
        /// Gets the amount of temporary product reservations for the specified product.
        /// IMPORTANT NOTE: this method MAY return invalid result and MAY throw EProductsTempReservationsTableLoading exception at any
        /// time! This an intentional behavior! Don't use reservation amount check as a guarantee that the order will have been
        /// placed successfully (for example: when both user A and B have placed the product to their cart and the product has one
        /// free item left, they may both place the order successfully!). Always make sure you properly handle all corner cases!
        /// This is a temporary solution to an expensive non-indexed table lookup, we'll remove this hack as soon as the underlying
        /// issue is resolved (which won't happen in near future).
        /// THIS METHOD MAY RETURN INCONSISTENT RESULTS MULTIPLE TIMES OVER A SHOPMANAGER INSTANCE! PERSIST AMOUNT SOMEWHERE YOU NEED.
        /// </summary>
        /// <param name="IDProduct">IDProduct for which to get the amount of reservations.</param>
        /// <returns></returns>
        public double GetTempProductReservationsAmount(int IDProduct)
        {
            int reservationsCount;
            return this.GetTempProductReservationsAmount(IDProduct, out reservationsCount);
        }
        /// <summary>
        /// Gets the amount of temporary product reservations and the count of reservations for the specified product.
        /// IMPORTANT NOTE: this method MAY return invalid result and MAY throw EProductsTempReservationsTableLoading exception at any
        /// time! This a temporary solution to an expensive non-indexed table lookup, we'll remove this hack as soon as the underlying
        /// issue is resolved (which won't happen in near future).
        /// THIS METHOD MAY RETURN INCONSISTENT RESULTS MULTIPLE TIMES OVER A SHOPMANAGER INSTANCE! PERSIST AMOUNT SOMEWHERE YOU NEED.
        /// </summary>
        /// <param name="IDProduct">IDProduct for which to get the amount of reservations.</param>
        /// <returns></returns>
        public double GetTempProductReservationsAmount(int IDProduct, out int reservationsCount)
        {
            reservationsCount = 0;
            // When reservations are disabled, the result is 0 and the out count is 0, with no load
            // check.
            if (!TempProductReservationsEnabled)
                return 0;
            // While the reservations table is still loading, only products with an ID up to
            // LastLoadedIDProduct can be answered. Any higher ID throws
            // EProductsTempReservationsTableLoading, so callers must handle that exception.
            if (!_ProductsTempReservationsTable.Loaded && _ProductsTempReservationsTable.LastLoadedIDProduct < IDProduct)
            {
                // If loading has not finished 120 seconds after the table was created, it is
                // marked Loaded anyway. Later calls then stop throwing and answer from whatever
                // was loaded, which may be only part of the data.
                if ((System.DateTime.Now - _ProductsTempReservationsTable.CreationTime).TotalSeconds > 120)
                    _ProductsTempReservationsTable.Loaded = true; //no load attempt succeeded within 120s
                throw new EProductsTempReservationsTableLoading();
            }
            ProductReservationList list = null;
			if (_ProductsTempReservationsTable.TryGetValue(IDProduct, out list))
			{
                // AmountSum is the reserved quantity and Count is the number of reservations. For
                // example, two carts holding 1 and 3 items give an amount of 4 and a count of 2.
                reservationsCount = list.Count;
                return list.AmountSum;
			}
            else
                return 0;
        }

        private static async Task startLoadProductReservationsTableAsync(string connectionString)
        {
            await startLoadProductReservationsTableAsync(connectionString, 0);
        }

        private static async Task startLoadProductReservationsTableAsync(string connectionString, int attempt)
        {
            using (DBEngine dbEngine = new DBEngine(connectionString))
            {
                try
                {
                    await loadProductsTempReservationsTableAsync(dbEngine);
                }
                catch (Exception ex)
                {
                    if (attempt < 5)
                        Task.Delay(100 * (attempt + 1)).ContinueWith(t => startLoadProductReservationsTableAsync(connectionString, attempt + 1));
                    else
                    {
                        // After the last retry fails, the table is flagged failed and also marked
                        // Loaded, so the 120-second wait in GetTempProductReservationsAmount ends
                        // at once.
                        _ProductsTempReservationsTable.LoadingFailed = true;
                        _ProductsTempReservationsTable.LoadingError = ex;
                        _ProductsTempReservationsTable.Loaded = true;
                    }
                    // The error is logged on every failed attempt, not only on the last one.
                    await LogErrorAsync(dbEngine, ex, 7, "TempProductReservations", "loadProductsTempReservationsTable");
                }
            }
        }
        #endregion
        #endregion
        #endregion
    }
}
