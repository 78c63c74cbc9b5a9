/*
 * Turns the query string and form of an ASP.NET request into a module parameter table and works
 * out the current action name. It also converts posted strings to typed values and reads debug
 * switches (time debug, price log, develop mode), which persist in the session and are cached on
 * the instance. Per-template and per-collection timing counters are gathered only while time debug
 * is on. Store-state and catalog update times are recorded per level in cached dictionaries, and
 * each change also propagates to the level's parent levels. The cache entries must be created by
 * the Ensure methods before the update methods can write to them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using Quaretix.InShop.Modules;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.General;

#pragma warning disable 1591

namespace Quaretix.InShop.ShopManager
{
	public partial class ShopManager : IDisposable, Quaretix.InShop.Modules.IBaseShopManager
	{
		#region HTTPForms

		/// <summary>
		/// Fills the caller's table from the query string and then the form, sending each value
		/// through AddValueToParameters. If that yields no ActionButton, one is taken from an
		/// image-button key. OnParamsDefined then runs, the table is stored in the page cache under
		/// "parameters", and the action is chosen. The result is also stored in CurrectAction.
		/// </summary>
		private string GetActionParameters(HttpRequest request, Quaretix.InShop.Modules.InShopModuleParametersTable parameters)
		{
			string action = string.Empty;

			// The compiled regex is cached under the hash of its name, so it is built once per
			// cache lifetime and shared with GetActionParams, which uses the same key.
			Regex regParamPrefix = (Regex)LoadDataFromCache(typeof(Regex), "regParamPrefix".GetHashCode());
			if( regParamPrefix == null)
			{
				// Keeps the text after the last '$'. The lookbehind needs a preceding '$' and the
				// lookahead forbids any later '$', so "ctl22$service1$qty" gives "qty". A key with
				// no '$' doesn't match and stays unchanged.
				regParamPrefix = new Regex("(?<=\\$)(?!.*\\$).*", RegexOptions.Compiled);
				SaveDataToCache("regParamPrefix".GetHashCode(), regParamPrefix);
			}

			// Naplnim tabulku parametry (includuji se i action a btnName atd...)
			NameValueCollection c = new NameValueCollection();
			// NameValueCollection.Add appends values for a key that already exists, so a key
			// present in both sources yields the query values first and then the form values.
			c.Add(request.QueryString);
			c.Add(request.Form);

			for (int i = 0; i <= c.Count - 1; i++)
			{
				string paramName = c.GetKey(i);
				// Entries posted without a name have a null key and are skipped.
				if(paramName == null)
					continue;

				string valueParamName = paramName;

				object value;
				// A key with several values, such as a checkbox group, has every value stored. The
				// action parameter keeps only its first value.
				int valueCount = 1;
				// multichekbox
				if (c.GetValues(i).Length > 1 && paramName.ToLower() != URL_ACTION_PARAM_NAME)
					valueCount = c.GetValues(i).Length;

				for (int cc = 0; cc < valueCount; cc++)
				{
					value = c.GetValues(i).GetValue(cc);
					valueParamName = paramName;
					// The second and later values get an index suffix. For key "color" with values
					// a, b and c, the entries are color=a, color_1=b and color_2=c.
					if (cc > 0)
						valueParamName += string.Format("_{0}", Convert.ToString(cc));

					AddValueToParameters(parameters, regParamPrefix, valueParamName, value);
				}
			}

			// If no ActionButton came from __EVENTTARGET, an image input is looked for instead.
			// Such an input posts "name.x" and "name.y", so the first key ending in ".x" supplies
			// "name" (for example "buy.x" gives "buy"). The length check skips a bare ".x" key,
			// which would give an empty name.
			if (!parameters.IsDefined("ActionButton", string.Empty))
			{
				// IE nepredava do parametru button jeho value. Musi se prehledat nazvy parametru po dohledani ".x"
				string actionButton = null;

				// With several image keys, the first one in the table's enumeration order wins.
				foreach (object key in parameters.Keys)
				{
					if (key.ToString().Length > 2)
					{
						if (key.ToString().Substring(key.ToString().Length - 2) == ".x")
						{
							actionButton = key.ToString().Substring(0, key.ToString().Length - 2);
							break;
						}
					}
				}
				if (actionButton != null)
					parameters.Add("ActionButton", actionButton);
			}

			// Subscribers may still change the table here, before it is cached and before the
			// action is resolved from it.
			if (OnParamsDefined != null)
				OnParamsDefined(parameters);

			SaveDataToPageCache("parameters", parameters);

			// Jeste si zjistim poslanou akci
			ActionDefinedArgs args = new ActionDefinedArgs();
			// Precedence is: an action named by an OnActionDefined handler, then the action
			// parameter in the table, then an empty string.
			if (OnActionDefined != null)
				OnActionDefined(args);

			if (args.IsDefined)
				action = args.ActionName;
			else if (parameters.ContainsKey(URL_ACTION_PARAM_NAME))
				action = Convert.ToString(parameters[URL_ACTION_PARAM_NAME]);

			this.CurrectAction = action;

			return action;
		}

		/// <summary>
		/// Re-saves the referrer when the session is new or holds none. A request with no referrer
		/// stores null, so the check fires again on the next request.
		/// </summary>
		private void SaveUrlReferrer()
		{
			// pokud je prvni pozadavek, se kterym jsme narazili na new session (expirace session),
			// musime nove ulozit UrlReferrer do session
			object referrer = Infrastructure.BaseShopManager.LoadDataFromSession(URLREFERRER_SESSION_LABEL);
			if (Infrastructure.FrontEndSession.IsNewSession || referrer==null )
			{
				Infrastructure.BaseShopManager.SaveDataToSession(URLREFERRER_SESSION_LABEL, Infrastructure.BaseShopManager.Page.Request.UrlReferrer);
			}

			// The campaign is read from the query string only for a new session or when no
			// campaign is set yet. "mid" is considered only when a campaign was supplied.
			string campaign = Infrastructure.BaseShopManager.ActualCampaign;
			if (Infrastructure.FrontEndSession.IsNewSession || String.IsNullOrEmpty(campaign)) 
			{
				campaign = Infrastructure.BaseShopManager.Page.Request.QueryString["campaign"];
				if (!String.IsNullOrEmpty(campaign))
				{
					Infrastructure.BaseShopManager.ActualCampaign = campaign;
					
					string strMid = Infrastructure.BaseShopManager.Page.Request.QueryString["mid"];
					if (!String.IsNullOrEmpty(strMid))
					{
						int mid = 0;
						// A non-numeric "mid" is ignored and leaves IDMailAddress unchanged.
						if (Int32.TryParse(strMid, out mid))
						{
							Infrastructure.BaseShopManager.IDMailAddress = mid;
						}

					}
				}
			}
		}

		/// <summary>
		/// Routes one key/value pair by key. __EVENTTARGET becomes ActionButton, __EVENTARGUMENT is
		/// split into named parameters, and every other accepted key is shortened to its last '$'
		/// segment and added with AddDistinct.
		/// </summary>
		private void AddValueToParameters(Quaretix.InShop.Modules.InShopModuleParametersTable parameters, Regex regParamPrefix, string key, object value)
		{
			if (key.Equals("__EVENTTARGET"))
			{
				// "ctl22$service1$sm1$buy" gives ActionButton "buy". A single segment is used only
				// if it is non-empty and doesn't start with "ctl", so "buy" is kept but "ctl05" is
				// ignored.
				string[] splitedTarget = value.ToString().Split('$');
				// Dostaneme prazdno nebo neco typu "ctl22$service1$sm1$..."
				if (splitedTarget.Length == 1 && !splitedTarget[0].StartsWith("ctl") && splitedTarget[0] != String.Empty)
					parameters.Add("ActionButton", splitedTarget[0]);
				else if (splitedTarget.Length >= 2)
					parameters.Add("ActionButton", splitedTarget[splitedTarget.Length - 1]);
			}

			else if (key.Equals("__EVENTARGUMENT") && !string.IsNullOrEmpty(value as string))
			{
				// "buy;qty=2;id=7" sets ActionArgument=buy, qty=2 and id=7. A part with more than
				// one '=', such as "a=b=c", is dropped. Update lets a later part overwrite an
				// earlier one. Only string values reach this branch.
				char[] charSetArgs = new char[] { ';' };
				char[] charSetArgsPart = new char[] { '=' };
				string[] partsOfEventArgument = Convert.ToString(value).Split(charSetArgs);

				foreach (string partOfArgument in partsOfEventArgument)
				{
					string[] parts = partOfArgument.Split(charSetArgsPart);

					if (parts.Length == 1)
						parameters.Update("ActionArgument", parts[0]);
					else if (parts.Length == 2)
						parameters.Update(parts[0], parts[1]);
				}
			}

			else
			{
				// Keys beginning "__" (which also covers the two event keys above), keys beginning
				// "btn", and "shop.form" in any case never enter the table.
				if (!key.StartsWith("__") && !key.StartsWith("btn") && !key.Equals("shop.form", StringComparison.OrdinalIgnoreCase))
				{
					if (regParamPrefix.IsMatch(key))
						key = regParamPrefix.Match(key).Value.ToString();
					parameters.AddDistinct(key, value);
				}
			}
		}

		//*** Ziskava jmeno hashe z requestu
		private string GetActionName(HttpRequest request)
		{
			// Resolves the action in this order: an OnActionDefined handler, then the event
			// argument or event target, then the action field in the form and query string. Unlike
			// GetActionParameters, it builds no parameter table.
			string Action = string.Empty;

			//Doruceni akce si programove muzu obstarat v OnParamsDefined, tady se nemusi zjistovat hledanim klice button
			ActionDefinedArgs args = new ActionDefinedArgs();
			if (OnActionDefined != null)
				OnActionDefined(args);

			if (!args.IsDefined)
			{
				//*** Nejprve zkontroluji __EVENTARGUMENT, kde zpravidla bude ukryt paramer "button"])
				string eventArgumentAction = GetActionNameFromEventArgument(request.Form);
				// Event-target parsing returns null only when __EVENTTARGET is absent, or when it
				// is empty or "," and neither a "btn" key nor a form action field is found.
				if (eventArgumentAction == null)
					eventArgumentAction = GetActionNameFromEventTarget(request.Form);

				if (eventArgumentAction != null)
				{
					Action = eventArgumentAction;
				}
				else
				{
					bool fromForm = false;
					bool fromQueryString = false;

					// The form value is added before the query value, so GetValues(0) is [form,
					// query] when both exist.
					NameValueCollection nameValueCollection = null;

					//*** Kontrola action v Requestu
					if (request.Form[URL_ACTION_PARAM_NAME] != null)
					{
						if (nameValueCollection == null)
							nameValueCollection = new NameValueCollection();

						nameValueCollection.Add(URL_ACTION_PARAM_NAME, request.Form[URL_ACTION_PARAM_NAME]);
						fromForm = true;
					}

					if (request.QueryString[URL_ACTION_PARAM_NAME] != null)
					{
						if (nameValueCollection == null)
							nameValueCollection = new NameValueCollection();

						nameValueCollection.Add(URL_ACTION_PARAM_NAME, request.QueryString[URL_ACTION_PARAM_NAME]);
						fromQueryString = true;
					}

					string[] a;

					if (nameValueCollection != null)
					{
						// Only the first value, which is the form's when both exist, is split on
						// commas.
						a = nameValueCollection.GetValues(0);
						string[] actionArray = a[0].Split(new char[] { ',' });

						switch (actionArray.Length)
						{
							case 0:
								Action = string.Empty;
								break;
							// With no comma, the first value is used whole.
							case 1:
								Action = nameValueCollection.GetValues(0).GetValue(0).ToString();
								break;
							// When the first value has commas, e.g. form "42,7" with query "15",
							// the query value "15" is used if it has no comma of its own.
							// Otherwise, and whenever only one source sent the field, the
							// event-target logic decides.
							default:
								if (fromForm && fromQueryString)
								{
									string qActionValue = nameValueCollection.GetValues(0).GetValue(1).ToString();
									if (!qActionValue.Contains(","))
										Action = qActionValue;
									else
										Action = GetActionNameFromEventTarget(request.Form);							
								}
								else
									Action = GetActionNameFromEventTarget(request.Form);							
								break;
						}
					}
				}
			}
			else
				Action = args.ActionName;

			this.CurrectAction = Action;

			return Action;
		}

		/// <summary>
		/// Builds a new table much like GetActionParameters, with three differences: the form is
		/// added before the query string, only the first value per key is kept, and no action is
		/// resolved. The table is still passed to OnParamsDefined and stored in the page cache.
		/// </summary>
		private Quaretix.InShop.Modules.InShopModuleParametersTable GetActionParams(HttpRequest request)
		{
			Quaretix.InShop.Modules.InShopModuleParametersTable parameters =
				new Quaretix.InShop.Modules.InShopModuleParametersTable();

			Regex regParamPrefix = (Regex)LoadDataFromCache(typeof(Regex), "regParamPrefix".GetHashCode());
			if (regParamPrefix == null)
			{
				regParamPrefix = new Regex("(?<=\\$)(?!.*\\$).*", RegexOptions.Compiled);
				SaveDataToCache("regParamPrefix".GetHashCode(), regParamPrefix);
			}

			// Naplnim tabulku parametry (includuji se i action a btnName atd...)
			NameValueCollection collection = new NameValueCollection();
			collection.Add (request.Form);
			collection.Add (request.QueryString);

			for (int i = 0; i <= collection.Count - 1; i++)
			{
				string key = collection.GetKey(i);
				if (key == null)
					continue;
				// Only the first value is kept, so for a key in both sources the form value wins.
				object value = collection.GetValues(i).GetValue(0);

				// The two event keys are handled here. They then fail the "__" test below, so they
				// are never stored under their own names.
				if (key.Equals("__EVENTTARGET"))
				{
					string[] splitedTarget = value.ToString().Split('$');
					// Dostaneme prazdno nebo neco typu "ctl22$service1$sm1$..."
					if (splitedTarget.Length == 1 && !splitedTarget[0].StartsWith("ctl") && splitedTarget[0] != String.Empty)
						parameters.Add("ActionButton", splitedTarget[0]);
					else if (splitedTarget.Length >= 2)
						parameters.Add("ActionButton", splitedTarget[splitedTarget.Length - 1]);
				}
				if (key.Equals("__EVENTARGUMENT") && !string.IsNullOrEmpty(value as string))
				{
					char[] charSetArgs = new char[] { ';' };
					char[] charSetArgsPart = new char[] { '=' };
					string[] partsOfEventArgument = Convert.ToString(value).Split(charSetArgs);
					
					foreach (string partOfArgument in partsOfEventArgument)
					{
						string[] parts = partOfArgument.Split(charSetArgsPart);

						if (parts.Length == 1)
							parameters.Update ("ActionArgument", parts[0]);
						else if (parts.Length == 2)
							parameters.Update(parts[0], parts[1]);
					}
				}
				// The regex match below is taken from the original key, which is the same string
				// as key at that point.
				if (!key.StartsWith("__") && !key.StartsWith("btn") && !key.Equals("shop.form", StringComparison.OrdinalIgnoreCase))
				{
					if (regParamPrefix.IsMatch(key))
						key = regParamPrefix.Match (collection.GetKey(i)).Value.ToString();
					parameters.AddDistinct(key, value);
				}
			}

			if (!parameters.IsDefined("ActionButton", string.Empty))
			{
				// IE nepredava do parametru button jeho value. Musi se prehledat nazvy parametru po dohledani ".x"
				string actionButton = null;

				foreach (object key in parameters.Keys)
				{
					if (key.ToString().Length > 2)
					{
						if (key.ToString().Substring(key.ToString().Length - 2) == ".x")
						{
							actionButton = key.ToString().Substring(0, key.ToString().Length - 2);
							break;
						}
					}
				}
				if (actionButton != null)
					parameters.Add("ActionButton", actionButton);
			}

			if (OnParamsDefined != null)
				OnParamsDefined(parameters);

			SaveDataToPageCache("parameters", parameters);

			return parameters;
		}

		//*** Rozbor parametru __EVENTTARGET podle kterého se hodnota název hashe (ASP.NET)
		private string GetActionNameFromEventTarget(NameValueCollection RequestForm)
		{
			// Returns null when __EVENTTARGET is absent. When it is empty or ",", form keys are
			// scanned in order for the first whose short name starts with "btn". For example
			// "ctl00$btnBuy.x" shortens to "btnBuy" and yields "Buy".
			string action = null;

			string targetString = RequestForm["__EVENTTARGET"];

			if (targetString == null)
				return action;

			//*** Najdu parametr c (control), ktery je oddelen "$"
			if (targetString == string.Empty || targetString == ",")
			{
				int i = 0;
				while (i < RequestForm.Count)
				{
					targetString = GetParamName(RequestForm.GetKey(i));

					//*** Pokud je prefix parametru "btn", pak se jedna o nazev hashe (zde akce)
					if (targetString.StartsWith("btn"))
					{
						action = targetString.Substring("btn".Length); 
						break;
					}
					i++;
				}
			}
			else
			{
				// Otherwise the target itself is shortened, and any "btn" prefix is removed:
				// "ctl00$main$btnSave" gives "Save", "ctl00$main$next" gives "next".
				targetString = GetParamName(targetString);
				action = targetString.StartsWith("btn") ? targetString.Substring("btn".Length) : targetString;
			}

			//*** Pokud dosud neni zadana
			if (action == null)
			{
				//*** Nejprve ziskame builder hash/skupina
				targetString = RequestForm[URL_ACTION_PARAM_NAME];
				// As a last resort the first comma-separated part of the form action field is
				// used, so "12,5" gives "12".
				if (targetString != null)
				{
					string[] cattab = targetString.Split(new char[] { ',' });

					//*** Prozatimni rozbor akci hash/skupin (zpravidla se po kliknuti do query si vezmou javascriptem i kategorii, kvuli filtrum)
					action = cattab[0];
				}
			}

			return action;
		}

		//*** Rozbor parametru __EVENTARGUMENT podle kterého se hodnota název hashe (InShop chování)
		private string GetActionNameFromEventArgument(NameValueCollection nameValueCollection)
		{
			return null;
		}

		/// <summary>
		/// Converts a posted value to the given type. Any parse failure returns defaultvalue, as
		/// does any type not handled here (for example Int64). DateTime and Double parse with the
		/// current culture.
		/// </summary>
		public static object ConvertValue(object value, Type type, object defaultvalue)
		{
			object rvl = defaultvalue;
			// A null value becomes an empty string. For the numeric and date cases that fails to
			// parse, so the default is returned.
			string TestValue = ((value == null) ? string.Empty : value.ToString());

			switch (System.Type.GetTypeCode(type))
			{
				// An empty string returns the default. Only "true" (any case) or "1" give true,
				// and every other non-empty text gives false.
				case TypeCode.Boolean:	//*** Boolean
					try
					{
						if (TestValue == string.Empty)
							return defaultvalue;

						bool BoolLiteral = (((TestValue.ToLower().CompareTo("true") == 0) || (TestValue.CompareTo("1") == 0)) ? true : false);
						rvl = BoolLiteral;
						break;
					}
					catch
					{
						rvl = defaultvalue;
					}
					break;

				case TypeCode.Byte:	//*** Byte
					try
					{
						rvl = Convert.ToByte(TestValue);
					}
					catch
					{
						rvl = defaultvalue;
					}
					break;

				case TypeCode.DateTime:	//*** DateTime
					try
					{
						rvl = Convert.ToDateTime(TestValue);
					}
					catch
					{
						rvl = defaultvalue;
					}
					break;

				case TypeCode.Double:	//*** Float/double
					try
					{
						rvl = Convert.ToDouble(TestValue);
					}
					catch
					{
						rvl = defaultvalue;
					}
					break;

				case TypeCode.Int32:	//*** Int32
					try
					{
						rvl = Convert.ToInt32(TestValue);
					}
					catch
					{
						rvl = (int)defaultvalue;
					}
					break;

				case TypeCode.String:	//*** String
					try
					{
						rvl = Convert.ToString(TestValue);
					}
					catch
					{
						rvl = defaultvalue.ToString();
					}
					break;

				case TypeCode.UInt32:	//*** Integer
					try
					{
						rvl = Convert.ToUInt32(TestValue);
					}
					catch
					{
						rvl = defaultvalue;
					}
					break;

				// For string[], an array is passed through as it is. Any other non-empty value is
				// split on ';', so "a;b" gives ["a","b"].
				default:	//*** Pole
					if (type == typeof(string[]))
					{
						if (value is string[])
						{
							rvl = (string[])value;
						}
						else
						{
							if (TestValue == string.Empty)
								return defaultvalue;

							rvl = TestValue.Split(';');
						}
					}
					break;
			}

			return rvl;
		}

		//**************************************************************************

		private string GetParamName(string fullName)
		{
			//*** Rozbor e.Post.Params["__EVENTTARGET"]
			int start = (fullName.LastIndexOf('$') != -1) ? fullName.LastIndexOf('$') + 1 : 0;
			// The name runs from after the last '$' up to the last '.' that lies beyond it.
			// "ctl00$main$btnBuy.x" gives "btnBuy", and "a.b$c" gives "c" because that dot comes
			// before the '$'. With no '$', the name starts at 0.
			int end = ((fullName.LastIndexOf('.') != -1) && (fullName.LastIndexOf('.') > start)) ? fullName.LastIndexOf('.') : fullName.Length;
			return fullName.Substring(start, end - start);
		}


		#endregion

		/// <summary>
		/// The setter acts only when the value changes. If it equals the page-cache
		/// "forceincludetemplate" string (ignoring case), _forcedTemplateIncluded is set; nothing
		/// here clears it again. The path is also recorded with TagCachingContext when one is
		/// attached.
		/// </summary>
		public string CurrentTemplate
		{
			get
			{
				return _currentTemplate;
			}
			set
			{
				if (_currentTemplate != value)
				{
					_currentTemplate = value;
					object o = LoadDataFromPageCache("forceincludetemplate");
					if (o != null && (o as string) != null)
					{
						string forceIncludeTemplate = o.ToString();
						if (String.Compare(forceIncludeTemplate, value, true) == 0)
						{
							_forcedTemplateIncluded = true;
						}
					}
					if (TagCachingContext != null)
						TagCachingContext.AddTemplatePath(value);
				}
			}
		}

		/// <summary>
		/// Both stacks are owned by the manager and exposed without copying. SwitchTemplateChain
		/// replaces the template stack's contents in place.
		/// </summary>
		public Stack<string> TemplateChain { get { return _templateChain; } }
		public Stack<Control> CollTagChain { get { return _collTagChain; } }

		public ITagCachingContext TagCachingContext { get { return _TagCachingContext; } set { _TagCachingContext = value; } }

		#region Debug úloŽišté - ShopManager si udrzuje pocet opakovani volkani jednotlivych TagPprocessInfra({templateName}/{tagName})

		/// <summary>
		/// Precedence runs as follows. Develop mode forces true, except on requests with ajax=1,
		/// and this branch sets no cached value. Next comes the cached _IsTimeDebug. Last comes the
		/// session value, which a "ShowTimes" query parameter can override. The result is cached,
		/// so later calls on this instance don't read the session or query again.
		/// </summary>
		public bool IsTimeDebug
		{
			get
			{
				//priroritou je, zda se nejedna o vyvojarsky rezim, pak bude debug vzdy aktivni
				if (IsDevelopMode)
				{
					//musim zakazat debug pri ajaxove ctgeu (zpravidla se jednalo o livescroll,
					//kdy se puvodne hlasil Error, ze si uzivatel vyzadatal neplatnou akci (tj. ajax)
					if (HttpContext.Current != null && HttpContext.Current.Request["ajax"] == "1")
						return false;
					else
						return true;
				}

				//pokud mam ulozenu informaci z controlleru (default.config)
				if (_IsTimeDebug.HasValue)
					return _IsTimeDebug.Value;


				object o = LoadDataFromSession("IsTimeDebug");

				if (HttpContext.Current != null)
				{
					string showTimes = HttpContext.Current.Request.QueryString["ShowTimes"];
					if (!string.IsNullOrEmpty(showTimes))
					{
						// "1" or "true" (any case) enables, "0" or "false" disables, and both are
						// written to the session. Any other value leaves the session value in
						// force.
						if ((showTimes == "1") || (showTimes.ToLower() == "true"))
						{
							SaveDataToSession("IsTimeDebug", true);
							o = true;
						}
						else if ((showTimes == "0") || (showTimes.ToLower() == "false"))
						{
							SaveDataToSession("IsTimeDebug", false);
							o = false;
						}
					}
				}



				bool is_time_debug = false;

				// A missing or non-bool session value counts as false.
				if (o != null && o is bool)
					is_time_debug = (bool)o;

				_IsTimeDebug = is_time_debug;
				return is_time_debug;
			}
		}

		/// <summary>
		/// Computed on first use through getShowPriceLog and kept for the life of this instance.
		/// </summary>
		public bool ShowPriceLog
		{
			get
			{
				if (!_ShowPriceLog.HasValue)
				{
					_ShowPriceLog = getShowPriceLog();
				}
				return _ShowPriceLog.Value;
			}
		}

		/// <summary>
		/// Same pattern as IsTimeDebug, driven by the "pricelog" query parameter and the
		/// "ShowPriceLog" session key.
		/// </summary>
		private bool getShowPriceLog()
		{
			object o = LoadDataFromSession("ShowPriceLog");

			if (HttpContext.Current != null && HttpContext.Current.Request != null) { 
				string showPriceLog = HttpContext.Current.Request.QueryString["pricelog"];
				if (!string.IsNullOrEmpty(showPriceLog))
				{
					if ((showPriceLog == "1") || (showPriceLog.ToLower() == "true"))
					{
						SaveDataToSession("ShowPriceLog", true);
						o = true;
					}
					else if ((showPriceLog == "0") || (showPriceLog.ToLower() == "false"))
					{
						SaveDataToSession("ShowPriceLog", false);
						o = false;
					}
				}
			}

			bool showPriceLog_ = false;

			if (o != null && o is bool)
				showPriceLog_ = (bool)o;

			return showPriceLog_;
		}

		/// <summary>
		/// Cached after the first read. The "DevelopMode" query parameter overrides and persists
		/// the session value, using the same 1/true/0/false rules.
		/// </summary>
		public bool IsDevelopMode
		{
			get
			{
				if (_IsDevelopMode.HasValue)
					return _IsDevelopMode.Value;


				object o = LoadDataFromSession("IsDevelopMode");

				if (HttpContext.Current != null)
				{
					string devMode = HttpContext.Current.Request.QueryString["DevelopMode"];
					if (!string.IsNullOrEmpty(devMode))
					{
						if ((devMode == "1") || (devMode.ToLower() == "true"))
						{
							SaveDataToSession("IsDevelopMode", true);
							o = true;
						}
						else if ((devMode == "0") || (devMode.ToLower() == "false"))
						{
							SaveDataToSession("IsDevelopMode", false);
							o = false;
						}
					}
				}

				bool is_dev_mode = false;

				if (o != null && o is bool)
					is_dev_mode = (bool)o;


				_IsDevelopMode = is_dev_mode;
				return is_dev_mode;
			}

			// Writes both the session and the cached field, so the next get returns this value
			// without re-reading.
			set
			{
				SaveDataToSession("IsDevelopMode", value);
				_IsDevelopMode = value;
			}
		}

		/// <summary>
		/// Metoda inkrementuje pocet volan IsDisplayed s danym typem v buducim {templateName}/{this.tagName}, tak i cas testu
		/// </summary>
		public void IncCollectionCounter(Type type, CollectionTagCounterArgs args)
		{
			// Counters are recorded only while time debug is on. The collection is created on
			// first use, so with debug off the Top methods return empty lists.
			if (this.IsTimeDebug)
			{
				if (_CollectionTagCounters == null)
				{
					_CollectionTagCounters = new CollectionTagCounters();
				}

				_CollectionTagCounters.Add(type, args);
			}
		}

		/// <summary>
		/// Metoda inkrementuje pocet volan z aktualniho {templateName} tak i cas testu
		/// </summary>
		public void IncTemplateCounter(string templateName, TemplateTagCounterArgs args)
		{
			if (this.IsTimeDebug)
			{
				if (_TemplateTagCounters == null)
				{
					_TemplateTagCounters = new TemplateTagCounters();
				}

				_TemplateTagCounters.Add(templateName, args);
			}
		}

		/// <summary>
		/// Metoda inkrementuje pocet volan z aktualniho {templateName} testu
		/// </summary>
		public void IncTimeOfTemplateCounter(string templateName, TemplateTagCounterArgs args)
		{
			if (this.IsTimeDebug)
			{
				if (_TemplateTagCounters == null)
				{
					_TemplateTagCounters = new TemplateTagCounters();
				}

				_TemplateTagCounters.AddTime(templateName, args);
			}
		}

		/// <summary>
		/// Vraci maxCount kolekci s nejdelsim dropem
		/// </summary>
		public List<CollectionTagCounter> GetTopCollectionTagCounters(int maxCount)
		{
			// Copies the counters, sorts them by FullDuration with the longest first, and returns
			// at most maxCount. When all fit, the sorted copy is returned whole. A maxCount of
			// zero or less gives an empty list.
			List<CollectionTagCounter> list = new List<CollectionTagCounter>();

			if (_CollectionTagCounters != null)
			{
				//nejdrive zdrojovy do pole a ln tridit
				List<CollectionTagCounter> list_ = new List<CollectionTagCounter>();

				list_.AddRange(_CollectionTagCounters.Values);
				list_.Sort(compareTagCountersByFullDuration);

				if (list_.Count <= maxCount)
				{
					return list_;
				}
				else
				{
					for (int i = 0; i < maxCount; i++)
						list.Add(list_[i]);
				}
				return list;
			}
			else
				return list;
		}

		private int compareTagCountersByFullDuration(CollectionTagCounter item1, CollectionTagCounter item2)
		{
			// Negating the comparison gives descending order.
			return -(item1.FullDuration.CompareTo(item2.FullDuration));
		}

		private int compareTemplateCountersByDuration(TemplateTagCounter item1, TemplateTagCounter item2)
		{
			return -(item1.Duration.CompareTo(item2.Duration));
		}

		/// <summary>
		/// Vraci maxCount templatu s nejdelsim dropem
		/// </summary>
		public List<TemplateTagCounter> GetTopTemplateTagCounters(int maxCount)
		{
			List<TemplateTagCounter> list = new List<TemplateTagCounter>();

			if (_TemplateTagCounters != null)
			{

				//nejdrive zdrojovy do pole a ln tridit
				List<TemplateTagCounter> list_ = new List<TemplateTagCounter>();

				list_.AddRange(_TemplateTagCounters.Values);
				list_.Sort(compareTemplateCountersByDuration);

				if (list_.Count <= maxCount)
				{
					return list_;
				}
				else
				{
					for (int i = 0; i < maxCount; i++)
						list.Add(list_[i]);
				}
				return list;
			}
			else
				return list;
		}

		#endregion


		/// <summary>
		/// Returns the current chain top-first, as Stack.ToArray does, then pushes parentTemplates
		/// in reverse so that element 0 ends on top. Passing the returned array back restores the
		/// old chain: result [A,B] pushes B then A, leaving A on top.
		/// </summary>
		public string[] SwitchTemplateChain(string[] parentTemplates)
		{
			string[] result = _templateChain.ToArray();
			_templateChain.Clear();

			for (int i = parentTemplates.Length - 1; i >= 0; i--)
				_templateChain.Push(parentTemplates[i]);

			return result;
		}

		/// <summary>
		/// Return ShopManager object from current InShopBasePage or SaveInShopFormaBase
		/// </summary>
		/// <returns>ShopManager object, null if inshop instance is not valid</returns>
		public static ShopManager GetFromCurrentHttpHandler()
		{
			// The current handler's manager is tried first, then HttpContext.Items["ShopManager"].
			// The result is null outside a request.
			ShopManager shopManager = null;
			if (HttpContext.Current != null)
			{
				var handler = HttpContext.Current.CurrentHandler;
				if (handler is IInShopBasePage)
					shopManager = (handler as IInShopBasePage).ShopManager;

				if (shopManager == null)
				{
					if (HttpContext.Current.Items["ShopManager"] is ShopManager)
						shopManager = HttpContext.Current.Items["ShopManager"] as ShopManager;
				}
			}

			return shopManager;
		}


		public IFriendlyFilterTranslator GetFriendlyFilterTranslator()
		{
			// Returns null when ProcessTag's result doesn't implement IFriendlyFilterTranslator.
			IFriendlyFilterTranslator t = ProcessTag("GetFriendlyFilterTranslator", new InShopModuleParametersTable()) as IFriendlyFilterTranslator;

			return t;
		}

		/// <summary>
		/// Does nothing outside a request. The application-wide start time is written only when it
		/// is missing or can't be converted to DateTime. The last-update time is written on every
		/// call. Every cache item in the "StoreStates" subset is then marked for removal.
		/// </summary>
		public void SetStoreStateUpdated(DateTime updateStartTime)
		{
			if(HttpContext.Current == null)
				return;

			DateTime prevUpdateTime = StaticFunctions.ConvertToDateTime(HttpContext.Current.Application["StoreStateUpdateTime"], DateTime.MinValue);
			if (prevUpdateTime == DateTime.MinValue)
				HttpContext.Current.Application["StoreStateUpdateTime"] = updateStartTime;
			HttpContext.Current.Application["LastStoreStateUpdateTime"] = DateTime.Now;

			this.CacheManager.MarkToRemoveAllItemsBySubset(new CacheSubset("StoreStates"));
		}

		/// <summary>
		/// Updates the product's own levels, then recurses into each grouped product when auto
		/// grouping is on, so the stamp reaches the levels of every product in the group.
		/// </summary>
		public void SetStoreStateUpdatedForInlevelsOfProduct(Product product, DateTime updateTime)
		{
			this.SetStoreStateUpdatedForInlevels(product.Inlevels, updateTime);
			if (this.BusinessCore.AutoGroupingEnabled && product.GroupedWithProducts.Count > 0)
			{
				//groupingug 3.6 - rekurze pro vsechny kombinace vertikalni skladaci - neni zadouci jakekoliv omezeni, je potreba propagace stavu skladu
				// u vsech zbozi.
				for (int i = 0; i < product.GroupedWithProducts.Count; i++)
				{
					CoupledProduct p = product.GroupedWithProducts[i];
					this.SetStoreStateUpdatedForInlevelsOfProduct(p.Product, updateTime);
				}
			}

		}
		/// <summary>
		/// The dictionary is ensured before the null check on inlevels, so it exists even when
		/// there are no levels to update.
		/// </summary>
		public void SetStoreStateUpdatedForInlevels(InlevelsCollection inlevels, DateTime updateTime)
		{
			this.EnsureStoreStateUpdateTimeForLevels();
			if (inlevels == null)
				return;
			// Each level ID, including parent IDs, is stamped once per call. For inlevels in
			// levels 5 and 6 that share parent 1, the updates are 5, 1 and 6.
			Dictionary<int, bool> lookUp = new Dictionary<int, bool>();

			for (int i = 0; i < inlevels.Count; i++)
			{
				Level l = inlevels[i].Level;
				if (l != null && !lookUp.ContainsKey(l.IDLevel))
				{
					lookUp.Add(l.IDLevel, true);
					// The property re-reads the cache on each access, and the null-conditional
					// skips the update when no dictionary is found there.
					this.StoreStateUpdateTimeForLevels?.Update(l.IDLevel, updateTime);
					for (int j = 0; j < l.ParentLevels.Count; j++)
					{
						Level pl = l.ParentLevels[j];
						if (pl != null && !lookUp.ContainsKey(pl.IDLevel))
						{
							lookUp.Add(pl.IDLevel, true);
							this.StoreStateUpdateTimeForLevels?.Update(pl.IDLevel, updateTime);
						}
					}
				}
			}
		}

		/// <summary>
		/// Same as the store-state variant but writes catalog times. Unlike that variant, it
		/// doesn't check inlevels for null.
		/// </summary>
		public void SetCatalogUpdatedForInlevels(InlevelsCollection inlevels, DateTime updateTime)
		{
			this.EnsureCatalogUpdateTimeForLevels();
			Dictionary<int, bool> lookUp = new Dictionary<int, bool>();

			for (int i = 0; i < inlevels.Count; i++)
			{
				Level l = inlevels[i].Level;
				if (l != null && !lookUp.ContainsKey(l.IDLevel))
				{
					lookUp.Add(l.IDLevel, true);
					this.CatalogUpdateTimeForLevels?.Update(l.IDLevel, updateTime);
					for (int j = 0; j < l.ParentLevels.Count; j++)
					{
						Level pl = l.ParentLevels[j];
						if (pl != null && !lookUp.ContainsKey(pl.IDLevel))
						{
							lookUp.Add(pl.IDLevel, true);
							this.CatalogUpdateTimeForLevels?.Update(pl.IDLevel, updateTime);
						}
					}
				}
			}
		}

		/// <summary>
		/// Stamps each ID and its parent levels in the local catalog dictionary and, when present,
		/// the one in AnotherCache. Parents are found through businessCore.GetLevel, so an ID with
		/// no level stamps only itself.
		/// </summary>
		public void SetCatalogUpdatedForIDLevels(List<int> IDLevels, DateTime updateTime)
		{
			this.EnsureCatalogUpdateTimeForLevels();
			Dictionary<int, bool> lookUp = new Dictionary<int, bool>();

			for (int i = 0; i < IDLevels.Count; i++)
			{
				int idLevel = IDLevels[i];
				if (!lookUp.ContainsKey(idLevel))
				{
					lookUp.Add(idLevel, true);
					this.CatalogUpdateTimeForLevels?.Update(idLevel, updateTime);
					if (this.AnotherCatalogUpdateTimeForLevels != null)
						this.AnotherCatalogUpdateTimeForLevels?.Update(idLevel, updateTime);
					Level l = this.businessCore.GetLevel(idLevel, false);
					if (l != null)
					{
						for (int j = 0; j < l.ParentLevels.Count; j++)
						{
							Level pl = l.ParentLevels[j];
							if (pl != null && !lookUp.ContainsKey(pl.IDLevel))
							{
								lookUp.Add(pl.IDLevel, true);
								this.CatalogUpdateTimeForLevels?.Update(pl.IDLevel, updateTime);
								if (this.AnotherCatalogUpdateTimeForLevels != null)
									this.AnotherCatalogUpdateTimeForLevels?.Update(pl.IDLevel, updateTime);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Creates an empty dictionary in the cache when none exists. An existing one is left
		/// untouched.
		/// </summary>
		private void EnsureStoreStateUpdateTimeForLevels()
		{
			int hash = "StoreStateUpdateTimeForLevelsDict".GetHashCode();
			object o = this.LoadDataFromCache(typeof(UpdateTimeForLevelsDict), hash);

			UpdateTimeForLevelsDict loader = null;
			if (o == null)
			{
				loader = new UpdateTimeForLevelsDict();
				this.SaveDataToCache(hash, loader);
			}

		}

		/// <summary>
		/// Same as for store state, and also seeds AnotherCache under the same hash when
		/// BusinessCore has one.
		/// </summary>
		private void EnsureCatalogUpdateTimeForLevels()
		{
			int hash = "CatalogUpdateTimeForLevelsDict".GetHashCode();
			object o = this.LoadDataFromCache(typeof(UpdateTimeForLevelsDict), hash);

			UpdateTimeForLevelsDict loader = null;
			if (o == null)
			{
				loader = new UpdateTimeForLevelsDict();
				this.SaveDataToCache(hash, loader);
			}

			if (this.BusinessCore.AnotherCache != null)
			{
				o = this.LoadDataFromAnotherCache(typeof(UpdateTimeForLevelsDict), hash);
				if (o == null)
				{
					loader = new UpdateTimeForLevelsDict();
					this.SaveDataToAnotherCache(hash, loader);
				}
			}

		}

		/// <summary>
		/// Looks up the cache on every access and returns null when the entry is missing.
		/// </summary>
		private UpdateTimeForLevelsDict StoreStateUpdateTimeForLevels
		{
			get
			{
				int hash = "StoreStateUpdateTimeForLevelsDict".GetHashCode();
				object o = this.LoadDataFromCache(typeof(UpdateTimeForLevelsDict), hash);

				UpdateTimeForLevelsDict result = null;
				if (o != null)
				{
					result = (UpdateTimeForLevelsDict)o;
				}
				return result;
			}
		}

		public DateTime? GetStoreStateUpdateTimeForLevel(int idLevel)
		{
			if (this.StoreStateUpdateTimeForLevels != null)
				return this.StoreStateUpdateTimeForLevels.GetTime(idLevel);
			return null;
		}

		/// <summary>
		/// get Level with min store state update time
		/// </summary>
		/// <param name="inlevels"></param>
		/// <returns>idLevel of Level with min store update time, or 0 if not all levels loaded from cache</returns>
		public int GetLevelWithMinStoreStateUpdateTime(InlevelsCollection inlevels)
		{
			// Returns 0 when the dictionary is missing, when any level has no recorded time, or
			// when inlevels is empty. Ties keep the earlier level. With level 3 at 10:00 and level
			// 8 at 09:30, the result is 8.
			DateTime minTime = DateTime.MaxValue;
			int idLevel = 0;
			if (this.StoreStateUpdateTimeForLevels == null)
				return 0;

			for (int i = 0; i < inlevels.Count; i++)
			{
				int l = inlevels[i].IDLevel;
				DateTime? time = this.GetStoreStateUpdateTimeForLevel(l);
				if (!time.HasValue)
					return 0;
				if (time.Value < minTime)
				{
					minTime = time.Value;
					idLevel = l;
				}
			}

			return idLevel;
		}

		private UpdateTimeForLevelsDict CatalogUpdateTimeForLevels
		{
			get
			{
				int hash = "CatalogUpdateTimeForLevelsDict".GetHashCode();
				object o = this.LoadDataFromCache(typeof(UpdateTimeForLevelsDict), hash);

				UpdateTimeForLevelsDict result = null;
				if (o != null)
				{
					result = (UpdateTimeForLevelsDict)o;
				}
				return result;
			}
		}

		private UpdateTimeForLevelsDict AnotherCatalogUpdateTimeForLevels
		{
			get
			{
				UpdateTimeForLevelsDict result = null;
				int hash = "CatalogUpdateTimeForLevelsDict".GetHashCode();
				object o = this.LoadDataFromAnotherCache(typeof(UpdateTimeForLevelsDict), hash);
				if (o != null)
				{
					result = (UpdateTimeForLevelsDict)o;
				}
				return result;
			}
		}

		public DateTime? GetCatalogUpdateTimeForLevel(int idLevel)
		{
			if (this.CatalogUpdateTimeForLevels != null)
				return this.CatalogUpdateTimeForLevels.GetTime(idLevel);
			return null;
		}

		/// <summary>
		/// Pokud vrati TRUE - modul IFriendlyURLManager vraci pri IsRequiredHTTPS hodnotu TRUE.
		/// </summary>
        /// <remarks>
        /// Zpetna kompabilita pro staré verze inshopu.
        /// </remarks>
		public bool IsHttpsRequired
		{
			// Computed once per instance when a URL manager supplies an answer. If none exists,
			// the field stays null, so the next access asks again.
			get
			{
                if (!_IsHttpsRequired.HasValue)
				{
					string domain = getCurrentDomain();
					_IsHttpsRequired = getIsHttpsRequired(domain);
				}

				// A null result means no answer was available, and false is returned.
				if (_IsHttpsRequired.HasValue)
					return _IsHttpsRequired.Value;

				return false;
			}
		}

		private bool? getIsHttpsRequired(string domain)
		{
			// The domain's HTTPS rule comes from the current friendly-URL manager. The result is
			// null when no manager is registered.
			IFriendlyURLManager m = FriendlyURLManagerAccessor.Current;
			if (m != null)
			{
				return m.IsRequiredHTTPS(domain);
			}

			return null;
		}

	}
}
