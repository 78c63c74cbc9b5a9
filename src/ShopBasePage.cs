/*
 * Acts as the base Web Forms page for shop pages. It creates one ShopManager per request and
 * resolves the request's layout information. It then either instantiates the layout template into
 * the control tree or answers at once with JSON, a 304 or a redirect. Control runs from
 * AddParsedSubObject or OnInit (InitializeComponent, then GetLayoutInfo), through OnLoad (cache
 * and security headers) and Render (head tags, stylesheet links, scripts, page blocks), to
 * ShopBasePageUnload, which disposes the manager and closes the request counters opened in
 * InitializeComponent. A static lock table serializes template loading per template directory, so
 * concurrent loads of one directory wait, or fail with the manager's starting error.
 */
using System;
using System.Data;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.ComponentModel;
using System.Reflection;
using System.Collections;
using Quaretix.InShop.Misc;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Modules;
using System.Collections.Concurrent;
using System.Threading;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.BusinessLayer;
using System.Collections.Generic;
using System.Web.Configuration;
using Quaretix.InShop.ShopManager.Modules;
using System.Net.Http;

namespace Quaretix.InShop.ShopManager
{
	/// <summary>
	/// Besides the page contract, the class keeps view state in session or in the page, as an app
	/// setting chooses. The dummy field doubles as the marker that the layout template has already
	/// been instantiated for this request.
	/// </summary>
	public class ShopBasePage : System.Web.UI.Page, IInShopBasePage, System.Web.UI.ICallbackEventHandler
	{
		/// <summary>
		/// Lower-case header names that SupplyOtherHeaders skips, because dedicated methods already
		/// handle them; a key suffix is lowercased before lookup, so the app setting
		/// "headers.X-Frame-Options" matches "x-frame-options" and is left to
		/// EnsureXFrameOptionsHeader.
		/// </summary>
		private static string[] KNOWN_HEADERS = new string[] {
			"strict-transport-security",
			"content-security-policy",
			"x-frame-options"
		};

		/// <summary>
		/// Same text as the Category attribute on the designer properties below.
		/// </summary>
		private const string category = "<Quaretix.InShop.Modules.Page>";

		#region Promenne
		
		/// <summary>
		/// Per-request manager created lazily by InitializeComponent and set back to null by
		/// ShopBasePageUnload after Dispose; null therefore means not yet created or already
		/// released, which is why most members check it before use.
		/// </summary>
		private ShopManager shopManager;
		public ShopManager ShopManager
		{
			get { return shopManager; }
			set { shopManager = value; }
		}
		
		/// <summary>
		/// Container the layout template is instantiated into; once it is non-null,
		/// AddParsedSubObject and OnInit skip GetLayoutInfo, so the template is loaded only once
		/// per page instance.
		/// </summary>
		private System.Web.UI.Control dummy = null;
		private bool isTextTemplate = false;
		public bool IsTextTemplate
		{
			get { return isTextTemplate; }
			set { isTextTemplate = value; }
		}
		
		/// <summary>
		/// hasShopForms and hasHtmlForm, together with ViewStateType, choose the persistence path
		/// in LoadPageStateFromPersistenceMedium and SavePageStateToPersistenceMedium; hasHtmlForm
		/// is set when the parser adds an HtmlForm.
		/// </summary>
		public bool hasShopForms = false;
		public bool hasHtmlForm = false;
		/// <summary>
		/// When true, VerifyRenderingInServerForm skips the base check, so server controls may
		/// render outside an HtmlForm.
		/// </summary>
		public bool inServerForm = false;

		
		/// <summary>
		/// An empty value sends shop-form view state loading to the base loader instead of
		/// deserializing the posted __VIEWSTATE field.
		/// </summary>
		public string postBackForm = "";
		[Category("<Quaretix.InShop.Modules.Page>"),
		Description("Jmeno formulare, ktery zpusobil PostBack.  Jedna-li se o HtmlForm, hodnota PostBackForm bude prazdna.")]
		public string PostBackForm
		{
			get {return postBackForm;}
		}

		/// <summary>
		/// Holds the LosFormatter text produced by SavePageStateToPersistenceMedium in the
		/// shop-forms branch.
		/// </summary>
		public string viewState = "";
		
		/// <summary>
		/// Default only; the constructor overwrites it from configuration.
		/// </summary>
		private ViewStateEnum viewStateType = ViewStateEnum.SessionOnly;
		[Category("<Quaretix.InShop.Modules.Page>"),
		Description("Zpusob sledovani ViewState.  SessionOnly (Default), EachInstance a UpLevelSingle."),
		DefaultValue(ViewStateEnum.SessionOnly)]
		public ViewStateEnum ViewStateType
		{
			get { return viewStateType; }
			set { viewStateType = value; }
		}
		
		/// <summary>
		/// Result of ShopManager.GetLayoutInfo for this request; Render reads the stylesheet paths
		/// from it, and the JSON and redirect handling read its flags and action result.
		/// </summary>
		public Quaretix.InShop.Modules.LayoutInfo LayInfo = null;
		/// <summary>
		/// Construction time of the page, printed in the slow-page log line written by
		/// saveTimeDebug.
		/// </summary>
		System.DateTime _Started = System.DateTime.Now;

		#endregion

		#region viewState type
		
		/// <summary>
		/// The app setting is compared case-insensitively through ToUpper, and any missing or
		/// unknown value falls back to SessionOnly; for example "eachinstance" gives EachInstance,
		/// while "Session" gives SessionOnly.
		/// </summary>
		public ShopBasePage()
			: base()
		{
			string viewStateTypeParam = "Quaretix.InShop.Modules.ViewState";
			string vst = System.Configuration.ConfigurationManager.AppSettings[viewStateTypeParam];
			if (vst == null)
			{
				viewStateType = ViewStateEnum.SessionOnly;
			}
			else if (vst.ToUpper() == "EACHINSTANCE")
			{
				viewStateType = ViewStateEnum.EachInstance;
			}
			else if(vst.ToUpper() == "UPLEVELSINGLE")
			{
				viewStateType = ViewStateEnum.UpLevelSingle;
			}
			else
			{
				viewStateType = ViewStateEnum.SessionOnly;
			}
		}

		#endregion


		/// <summary>
		/// The parser calls this for each parsed child. On the first call it creates the manager
		/// and loads the layout, so the template container is added to the page before the parsed
		/// object that triggered it. InitializeComponent returns early once a manager exists, so
		/// repeated calls cost nothing.
		/// </summary>
		protected override void AddParsedSubObject(object obj)
		{
			InitializeComponent();
			
			if (dummy == null) GetLayoutInfo();
			if (obj is HtmlForm)
			{
				hasHtmlForm = true;
			}
			base.AddParsedSubObject(obj);
		}

		protected override ControlCollection CreateControlCollection()
		{
			return base.CreateControlCollection();
		}

		protected override void OnInit(EventArgs e)
		{
			// The unload handler is attached first, so the manager is disposed and the counters
			// closed at unload even if later steps stop early.
			this.Unload += new EventHandler(ShopBasePageUnload);

			InitializeComponent();
			if (shopManager != null)
			{
				shopManager.DebugToDB("Page processing initialized");
				// View-state handling is registered only for pages that use shop forms without a
				// server HtmlForm.
				if (hasShopForms && !hasHtmlForm) RegisterViewStateHandler();
				
				// InitPage runs after the manager exists and before the layout is loaded, for
				// pages whose layout was not already loaded during parsing.
				InitPage();
				if (dummy == null) 
				{
					GetLayoutInfo();
				}
			}
			
			base.OnInit (e);
			this.Load +=new EventHandler(ShopBasePageLoad);
		}
		
		/// <summary>
		/// Hook for derived pages; OnInit calls it with shopManager already set.
		/// </summary>
		protected virtual void InitPage()
		{
			
		}
		/// <summary>
		/// In SessionOnly mode, state comes from the single session slot "ViewState", which every
		/// page of the session shares, so the state last saved by any page is what is returned.
		/// With shop forms and a named post-back form, the posted __VIEWSTATE text is deserialized
		/// with the same formatter that saving uses.
		/// </summary>
		protected override object LoadPageStateFromPersistenceMedium()
		{
			object res = null;
			if (ViewStateType == ViewStateEnum.SessionOnly)
			{
				res = Session["ViewState"];
				return res;
			}
			else if (hasShopForms)
			{
				if (PostBackForm == "")
				{
					return base.LoadPageStateFromPersistenceMedium();
				}
				else
				{
					LosFormatter formatter = CreateViewStateFormatter();
					string viewState = Request["__VIEWSTATE"];
					return formatter.Deserialize(viewState);
				}
			}	
			else
			{
				res = base.LoadPageStateFromPersistenceMedium();
				return res;
			}
			
		}
		
		/// <summary>
		/// MAC checking is on and keyed by ViewStateUserKey; saving and loading must use the same
		/// user key, or deserializing the posted text fails.
		/// </summary>
		private LosFormatter CreateViewStateFormatter()
		{
			return new LosFormatter(true, ViewStateUserKey);
		}

		protected override void LoadViewState(object savedState)
		{
			base.LoadViewState(savedState);
		}
		
		protected override void LoadControlState(object savedState)
		{
			base.LoadControlState(savedState);
		}
		
		protected override void  EnsureChildControls()
		{
			base.EnsureChildControls();
			ControlCollection coll = this.Controls;
		}
		
		protected override void OnLoad(EventArgs e)
		{
			// Buffering keeps the response unsent, so the headers added below can still be set.
			Response.Buffer = true;

			// Unless the manager reports that expiry was already set, the response is marked
			// expired a day ago, given an Expires offset of -1500 minutes, no-cache and no-store;
			// any exception while setting these is ignored.
			if (!shopManager.ResponseExpirySet)
			{
				try
				{	
						Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
						Response.Expires = -1500;
						Response.CacheControl = "no-cache";
						Response.Cache.SetNoStore();
				}
				catch { }
			}

			// Headers are added before base.OnLoad raises the Load event for handlers.
			EnsureSecurityHeaders();

			base.OnLoad(e);
			
			shopManager.DebugToDB("Completed");
		}

		/// <summary>
		/// Master switch headers.security.enabled, default true: "1" or "true" turn it on, "0" or
		/// "false" turn it off, and any other value keeps the default. The order is HSTS, frame
		/// options, CSP, removal of server headers, then the remaining configured headers.
		/// </summary>
		private void EnsureSecurityHeaders()
		{
			bool isEnabled = getWebConfigValue("headers.security.enabled", true);
			if (isEnabled)
			{
				EnsureStrictTransferSecurityHeader();
				EnsureXFrameOptionsHeader();
				EnsureContentSecurityPolicyHeader();
				RemoveIISHeader();
				SupplyOtherHeaders();
			}
		}

		/// <summary>
		/// Removes the Server and x-aspnet-version response headers, but only when they currently
		/// hold a non-empty value.
		/// </summary>
		private void RemoveIISHeader()
		{
			if ((System.Web.HttpContext.Current != null))
			{
				string[] HeadTags = new string[] { "Server", "x-aspnet-version" };

				foreach (string tag in HeadTags)
				{
					string val = Convert.ToString(System.Web.HttpContext.Current.Response.Headers[tag]);
					if (!string.IsNullOrEmpty(val))
						System.Web.HttpContext.Current.Response.Headers.Remove(tag);
				}
			}
		}
		
		/// <summary>
		/// Adds Strict-Transport-Security only on a secure connection, when the manager requires
		/// HTTPS and no value is already present; max-age 31536000 seconds is 365 days.
		/// </summary>
		private void EnsureStrictTransferSecurityHeader()
		{
			if ((System.Web.HttpContext.Current != null) && System.Web.HttpContext.Current.Request.IsSecureConnection)
			{
				if (shopManager != null && shopManager.IsHttpsRequired)
				{
					string val = string.Empty;
					try
					{
						// A failure while reading the current value is ignored and treated as no
						// value, so the header is then added.
						val = Convert.ToString(System.Web.HttpContext.Current.Response.Headers["Strict-Transport-Security"]);
					}
					catch (Exception )
					{
					}
					if (string.IsNullOrEmpty(val))
						System.Web.HttpContext.Current.Response.Headers.Add("Strict-Transport-Security", "max-age=31536000");
				}
			}
		}
		
		/// <summary>
		/// An existing X-Frame-Options value wins. Otherwise the setting headers.x-frame-options is
		/// used, defaulting to "allow", which in any letter case means no header is sent; a value
		/// such as "SAMEORIGIN" is sent as it is.
		/// </summary>
		private void EnsureXFrameOptionsHeader()
		{
			if ((System.Web.HttpContext.Current != null) && (System.Web.HttpContext.Current.Response != null))
			{
				if (shopManager != null)
				{
					string headerValue = Convert.ToString(System.Web.HttpContext.Current.Response.Headers["X-Frame-Options"]);
					if (string.IsNullOrEmpty(headerValue))
					{
						headerValue = getWebConfigValue("headers.x-frame-options", "allow") ;
						if (!string.IsNullOrEmpty(headerValue) && headerValue.ToLower() != "allow")
							System.Web.HttpContext.Current.Response.Headers.Add("X-Frame-Options", headerValue);
					}
				}
			}
		}

		/// <summary>
		/// Splits a CSP line into directive items by joining token values between ";" CHAR tokens.
		/// Empty items are dropped, so "a;;b" gives two items. Scanning stops at the first ERROR
		/// token, and the items collected up to that point are kept.
		/// </summary>
		private List<string> splitCSPHeader(string line)
		{
			List<string> res = new List<string>();

			StringTokenizer tokenizer = new StringTokenizer(line);
			Token token;
			string item = string.Empty;
			while ((token = tokenizer.Next()) != null)
			{
				if (token.Kind == TokenKind.ERROR)
				{
					break;
				}
				else if ((token.Kind == TokenKind.CHAR) && (token.Value == ";"))
				{
					if (!string.IsNullOrEmpty(item))
						res.Add(item);
					item = string.Empty;
				}
				else
					item += token.Value;
			}

			if (!string.IsNullOrEmpty(item))
				res.Add(item);

			return res;
		}

		/// <summary>
		/// Three sources are tried in order. An existing CSP header wins. Next comes the literal
		/// setting headers.Content-Security-Policy. Last comes the automatic mode built from the
		/// manager's CSP header texts.
		/// </summary>
		private void EnsureContentSecurityPolicyHeader()
		{
			if ((System.Web.HttpContext.Current != null) && (System.Web.HttpContext.Current.Response != null))
			{
				if (shopManager != null)
				{
					string headerValue = Convert.ToString(System.Web.HttpContext.Current.Response.Headers["Content-Security-Policy"]);
					if (string.IsNullOrEmpty(headerValue))
					{
						headerValue = getWebConfigValue("headers.Content-Security-Policy", "");
						//je nastavena hlavicka CSP
						if (!string.IsNullOrEmpty(headerValue))
						{
							// With headers.csp.addnonce on, every directive item gets " 'nonce-X'"
							// appended, X being the request nonce, and the items are rejoined with
							// "; ". An empty nonce leaves the configured text unchanged. With
							// addnonce off, a "{nonce}" placeholder is replaced instead.
							bool isCSPAddNonceEnabled = getWebConfigValue("headers.csp.addnonce", false);
							if (isCSPAddNonceEnabled)
							{
								string strNonce = shopManager.CSPNonce;
								if (!string.IsNullOrEmpty(strNonce))
								{
									string addedScr = $" 'nonce-{strNonce}'";
									List<string> scrItems = splitCSPHeader(headerValue);
									List<string> scrNewItems = new List<string>();
									foreach (string item in scrItems)
									{
										string newScrItem = item + addedScr;
										scrNewItems.Add(newScrItem);
									}

									headerValue = string.Join("; ", scrNewItems);
								}
							}
							else
								headerValue = headerValue.Replace("{nonce}", shopManager.CSPNonce);

							System.Web.HttpContext.Current.Response.Headers.Add("Content-Security-Policy", headerValue);
						}
						else
						{
							bool autoHeader = getWebConfigValue("headers.csp.auto", false);
							//je povoleno automaticke nastaveni CSP hlavicky
							if (autoHeader)
							{
								// The test level defaults to one step above the active level,
								// capped at REPORTVIOLATION, and a configured test level at or
								// below the active one is replaced by that default. For example,
								// active REPORTVIOLATION gives a default of REPORTVIOLATION after
								// the cap, so the test level equals the active level. Only the
								// test level text is uppercased before conversion.
								EnumCSPLevel activeLevel = StaticFunctions.ConvertTo<EnumCSPLevel>(getWebConfigValue("headers.csp.auto.activelevel", "DISABLED"), EnumCSPLevel.DISABLED);
								EnumCSPLevel initialTestLevel = activeLevel + 1;
								if (initialTestLevel > EnumCSPLevel.REPORTVIOLATION)
									initialTestLevel = EnumCSPLevel.REPORTVIOLATION;

								EnumCSPLevel testLevel = StaticFunctions.ConvertTo<EnumCSPLevel>(getWebConfigValue("headers.csp.auto.testlevel", initialTestLevel.ToString()).ToUpper(), initialTestLevel);
								if (testLevel <= activeLevel)
									testLevel = initialTestLevel;

								// Levels below HTTPONLY, such as DISABLED, produce no header for
								// that role.
								bool isActiveLevel = (activeLevel >= EnumCSPLevel.HTTPONLY);
								bool isTestLevel = (testLevel >= EnumCSPLevel.HTTPONLY);
								if ((isActiveLevel) || (isTestLevel))
								{
									string s = Convert.ToString(System.Web.HttpContext.Current.Response.Headers["Content-Security-Policy"]);
									if (!string.IsNullOrEmpty(s))
										System.Web.HttpContext.Current.Response.Headers.Remove("Content-Security-Policy");

									{
										string cspActiveHeader = shopManager.CSPHeader;
										string cspTestHeader = shopManager.TestCSPHeader;
										// Because && binds tighter than ||, this reads as (active
										// needed and its text empty) or (test needed and its text
										// empty). The asynchronous action is queued, and this
										// response continues with whatever texts are present now.
										if ((isActiveLevel) && (string.IsNullOrEmpty(cspActiveHeader)) || ((isTestLevel) && (string.IsNullOrEmpty(cspTestHeader))))
											shopManager.InvokeAsyncAction("CreateAutoCSPHeader", 0, new InShopModuleParametersTable(), 0, "ShopBasePage.EnsureContentSecurityPolicyHeader", null);

										// Both texts are formatted with the placeholders "nonce"
										// and "style-attr-hashes". The hashes become a
										// space-separated list of single-quoted values, so
										// attributes a and b give "'a' 'b'", and the list is empty
										// when no active attributes are registered.
										Dictionary<string, string> replacementParams = new Dictionary<string, string>();
										replacementParams.Add("nonce", shopManager.CSPNonce);

										string cspStyleAttributesKey = "style-attr-hashes";
										if (shopManager.RegisteredActiveStyleAttrs.Count > 0)
											replacementParams.Add(cspStyleAttributesKey, "'" + string.Join("' '", shopManager.RegisteredActiveStyleAttrs) + "'");
										else
											replacementParams.Add(cspStyleAttributesKey, string.Empty);

										//musime vytvorit CSP header pro aktivni level (shodne vytvorime headers Reporting-Endpoints a Content-Security-Policy
										//        ten bude realne pouzit tehdy, kdyz shopManager.IsTestCSPSession je false)

										string activecspHeader = StringUtils.Format(cspActiveHeader, replacementParams);
										// The reporting endpoint always uses https on the current
										// domain. Two named endpoints share one URL, and the
										// report-only one adds ?mode=reportonly.
										// Reporting-Endpoints is sent even if neither CSP header
										// follows.
										string reportcspHeader = shopManager.getCurrentDomain();

										string reportUri = $"https://{reportcspHeader}/inshop/webservices/webadmin.asmx/CSPHEADER_LogViolation";
										System.Web.HttpContext.Current.Response.Headers.Add("Reporting-Endpoints", $"shopcspreport=\"{reportUri}\" shopcspreportonly=\"{reportUri}?mode=reportonly\"");

										// In a test session with a test level, the test text is
										// enforced as Content-Security-Policy and the mode header
										// reads "testsession-LEVEL". Otherwise the active text is
										// enforced and the test text is sent as
										// Content-Security-Policy-Report-Only, each only when its
										// text is non-empty.
										if ((shopManager.IsTestCSPSession) && (isTestLevel))
										{
											//urcite je test session a tam je testovaci level nastaven
											s = "Content-Security-Policy";
											// The style-hash placeholder is rebuilt from the test
											// attributes, so the test text does not reuse the
											// active hashes.
											replacementParams[cspStyleAttributesKey] = "'" + string.Join("' '", shopManager.RegisteredTestStyleAttrs) + "'";
											string cspHeader = StringUtils.Format(cspTestHeader, replacementParams);
											System.Web.HttpContext.Current.Response.Headers.Add(s, cspHeader);

											s = "x-inshop-csp-mode";
											System.Web.HttpContext.Current.Response.Headers.Add(s, $"testsession-{testLevel.ToString()}");
										}
										else
										{
											if ((isActiveLevel) && (!string.IsNullOrEmpty(activecspHeader)))
											{
												s = "Content-Security-Policy";
												System.Web.HttpContext.Current.Response.Headers.Add(s, activecspHeader);

												s = "x-inshop-csp-mode";
												System.Web.HttpContext.Current.Response.Headers.Add(s, activeLevel.ToString());
											}

											if ((isTestLevel) && (!string.IsNullOrEmpty(cspTestHeader)))
											{
												replacementParams[cspStyleAttributesKey] = "'" + string.Join("' '", shopManager.RegisteredTestStyleAttrs) + "'";
												string cspHeader = StringUtils.Format(cspTestHeader, replacementParams);

												s = "Content-Security-Policy-Report-Only";
												System.Web.HttpContext.Current.Response.Headers.Add(s, cspHeader);

												s = "x-inshop-csp-testmode";
												System.Web.HttpContext.Current.Response.Headers.Add(s, testLevel.ToString());
											}
										}
									}
								}
							}
						}
					}
				}
			}		
		}

		/// <summary>
		/// Each app setting whose key starts with "headers." in any letter case becomes a response
		/// header named by the rest of the key. Keys starting with "csp." and names in
		/// KNOWN_HEADERS are skipped. A header already present keeps its value, and empty settings
		/// are skipped. For example, "headers.Referrer-Policy" set to "no-referrer" adds
		/// Referrer-Policy: no-referrer.
		/// </summary>
		private void SupplyOtherHeaders()
		{
			if ((System.Web.HttpContext.Current != null) && (System.Web.HttpContext.Current.Response != null))
			{
				if (shopManager != null)
				{		
					foreach (string key in WebConfigurationManager.AppSettings.AllKeys)
					{
						if (key.ToLower().StartsWith("headers."))
						{
							string headerKey = key.Substring("headers.".Length);
							if (!string.IsNullOrEmpty(headerKey))
							{
								if (!headerKey.ToLower().StartsWith("csp."))
								{
									bool isKnown = Array.IndexOf(KNOWN_HEADERS, headerKey.ToLower())>=0;
									if (!isKnown)
									{
										string headerValue = Convert.ToString(System.Web.HttpContext.Current.Response.Headers[headerKey]);
										if (string.IsNullOrEmpty(headerValue))
										{
											headerValue = getWebConfigValue(key, "") ;
											if (!string.IsNullOrEmpty(headerValue))
												System.Web.HttpContext.Current.Response.Headers.Add(headerKey, headerValue);
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Accepts "1" or "true" (any case) as true and "0" or "false" (any case) as false; a
		/// missing or unrecognised value returns defValue.
		/// </summary>
		private bool getWebConfigValue(string name, bool defValue)
		{
			//Boolean
			object value = WebConfigurationManager.AppSettings[name];
			if (value != null)
			{
				if ((value.ToString() == "1") || (value.ToString().ToLower() == "true"))
					return true;
				else if ((value.ToString() == "0") || (value.ToString().ToLower() == "false"))
					return false;
			}
			return defValue;
		}

		/// <summary>
		/// Any present value is returned, including an empty string; only a missing key gives
		/// defValue.
		/// </summary>
		private string getWebConfigValue(string name, string defValue)
		{
			object value = WebConfigurationManager.AppSettings[name];
			if (value != null)
			{
				return value.ToString();
			}
			return defValue;
		}

		/// <summary>
		/// With time debugging on, debug info is added unless a JSON result is being produced.
		/// Otherwise the price log is added when enabled, outside JSON and AJAX requests. Both go
		/// to the end of the page's own controls, so they render after all other content.
		/// </summary>
		protected override void OnPreRenderComplete(EventArgs e)
		{
			if (shopManager != null)
			{
                if (shopManager.IsTimeDebug && !shopManager.JSONResult)
                        IncludeDebugInfo(this);
				else if (shopManager.ShowPriceLog && !shopManager.JSONResult && !shopManager.IsAjaxRequest)
				{
                    IncludePriceLog(this);
                }
			}
			base.OnPreRenderComplete(e);
		}

		/// <summary>
		/// Returns true only when all of these hold: the EETAnnouncement Force config (default
		/// true) is on, the IsEETActive tag returns boolean true, and the page cache does not hold
		/// true under EETAnnouncementIncluded. A non-boolean tag result gives false.
		/// </summary>
		private bool getIsIncludeEEETAnnouncementRequired()
		{
			bool result = false;
			bool isEEETAnnouncementForced = (bool)shopManager.GetConfigValue("EETAnnouncement", "Force", typeof(bool), true);
			if (!isEEETAnnouncementForced)
				return false;
			object valueObj = shopManager.ProcessTag("IsEETActive", new InShopModuleParametersTable());
			if ((valueObj != null) && (valueObj is bool))
			{
				bool natiskovaPokladnaAktivni = (bool)valueObj;
				if (natiskovaPokladnaAktivni)
				{
					valueObj = shopManager.LoadDataFromPageCache("EETAnnouncementIncluded");
					bool isEETAnnouncementIncluded = false;
					if ((valueObj != null) && (valueObj is bool))
						isEETAnnouncementIncluded = (bool)valueObj;
				
					if (!isEETAnnouncementIncluded)
						result = true;
				}
			}
			return result;
		}

		private void IncludeEETAnnouncement()
		{
		}

		/// <summary>
		/// Skipped when the page cache already marks the cookies block as included. Otherwise a
		/// control type is created at run time by assembly and type name. It is placed in the first
		/// body HtmlControl found within the depth limit, else before the last literal
		/// "&lt;/body&gt;", else at the end of the page.
		/// </summary>
		private void IncludeCookies2022Template()
		{
			if (shopManager == null)
				return;

			bool bCookies2022Included = StaticFunctions.ConvertToBool(shopManager.LoadDataFromPageCache("cookies2022included"), false);
			if (!bCookies2022Included)
			{
				System.Runtime.Remoting.ObjectHandle cookies2022 = Activator.CreateInstance("TestovaciTagy", "Quaretix.InShop.Modules.IncludeCookies2022");
				Control cookiesControl = cookies2022.Unwrap() as Control;
				if (cookiesControl != null)
				{
					HtmlControl body = findHtmlControl(this, "body", 5);
					if (body != null)
						body.Controls.Add(cookiesControl);
					else
					{
						bool success = InsertBeforeEndOfBody(this, cookiesControl);
						if (!success)
							this.Controls.Add(cookiesControl);
					}
				}
			}
		}

		/// <summary>
		/// Used only when inline script is disabled. Handlers registered per control ID are moved
		/// into one script block that attaches them with addEventListener. The block carries the
		/// CSP nonce when one is required.
		/// </summary>
		private void IncludeScriptWithRegisteredEventHandlers()
		{
			if (!shopManager.IsInlineScriptDisabled)
				return;

			Dictionary<string, List<ShopManager.JSEventHandler>> dict = shopManager.LoadDataFromPageCache("RegisteredControlsWithEvent") as Dictionary<string, List<ShopManager.JSEventHandler>>;
			if (dict != null)
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();

				string nonceTag = string.Empty;
				if (shopManager.IsNonceAttributeRequired)
					nonceTag = string.Format( " nonce=\"{0}\"", shopManager.CSPNonce);
				sb.AppendLine(string.Format("<script type=\"text/javascript\"{0}>", nonceTag));
				sb.AppendLine("<!--");

				if (dict != null)
				{
					foreach (string id in dict.Keys)
					{
						sb.AppendLine(string.Format("\t  var control = document.getElementById(\"{0}\");", id));
						sb.AppendLine("\t  if (control){");
						List<ShopManager.JSEventHandler> ctrlEvents = dict[id];
						foreach (ShopManager.JSEventHandler evHandler in ctrlEvents)
						{
							// For a handler named "onClick" on control "btn1", the function is
							// doEvent_onClick_btn1 and the listener event is "Click", because only
							// the first two characters are cut and the letter case is kept.
							string eventName = evHandler.EventName;
							string eventId = "doEvent_" + eventName + "_" + id;
							if (eventName.ToLower().StartsWith("on"))
								eventName = eventName.Substring(2);
							
							// Handler code referring to "this." is rewritten to
							// event.currentTarget, since the handler now runs inside a named
							// function instead of an attribute.
							string eventText = evHandler.EventHandler.Replace("this.", "event.currentTarget.");
							
							sb.AppendLine("\t\t  function " + eventId + "(event){");
							sb.AppendLine("\t\t\t  " + eventText);
							sb.AppendLine("\t\t  }");
							sb.AppendLine("");
							sb.AppendLine("\t\t  control.addEventListener('" + eventName + "', event => {");
							// A handler that returns false has the default action prevented and
							// propagation stopped, like an inline handler returning false.
							sb.AppendLine("\t\t\t if ( " + eventId + "(event) === false){");
							sb.AppendLine("\t\t\t\t event.preventDefault();");
							sb.AppendLine("\t\t\t\t event.stopPropagation();");
							sb.AppendLine("\t\t\t }");
							sb.AppendLine("\t\t  });");
						}
						sb.AppendLine("\t  }");
						sb.AppendLine("");
					}
				}
				
				sb.AppendLine("//-->");
				sb.AppendLine("</script>");

				// The built script is added only when a body HtmlControl is found; otherwise it is
				// discarded.
				HtmlControl body = findHtmlControl(this, "body", 5);
				if (body != null)
				{
					LiteralControl script = new LiteralControl(sb.ToString());
					body.Controls.Add(script);
				}
			}
		}

		/// <summary>
		/// Splits the last literal containing "&lt;/body&gt;" at its first "&lt;/body&gt;". The
		/// text before stays in that literal. The included control and a new literal holding
		/// "&lt;/body&gt;" and everything after it go to the end of the literal's parent
		/// collection, not directly after the literal. For example, "x&lt;/body&gt;&lt;/html&gt;"
		/// becomes "x", then the control, then "&lt;/body&gt;&lt;/html&gt;".
		/// </summary>
		private bool InsertBeforeEndOfBody(Control parentControl, Control includedControl)
		{
			LiteralControl bodyTag = findLastLiteralWith(parentControl, "</body>", 5);
			if (bodyTag != null)
			{
				int pos = bodyTag.Text.IndexOf("</body>");
				
				string insText = bodyTag.Text.Substring(0, pos);
				string endText = bodyTag.Text.Substring(pos);
				
				bodyTag.Text = insText;
				
				if (bodyTag.Parent != null)
				{
					bodyTag.Parent.Controls.Add(includedControl);
					bodyTag.Parent.Controls.Add(new LiteralControl(endText));
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Scans children from last to first and returns the first literal containing the text. It
		/// descends into non-literal children while maxDepth is above zero, decrementing it on each
		/// level.
		/// </summary>
		private LiteralControl findLastLiteralWith(Control parentControl, string findText, int maxDepth)
		{
			for (int i = parentControl.Controls.Count - 1; i >= 0; i--)
			{
				Control child = parentControl.Controls[i];
				if (child is LiteralControl)
				{
					LiteralControl lit = child as LiteralControl;
					if (lit.Text.Contains(findText))
						return lit;
				}
				else
				{
					if (maxDepth > 0)
					{
						LiteralControl childLit = findLastLiteralWith(child, findText, maxDepth - 1);
						if (childLit != null)
							return childLit;
					}
				}
			}
			return null;
		}

		#region Render
		protected override object SaveViewState()
		{
			return base.SaveViewState();
		}

		protected override object SaveControlState()
		{
			return base.SaveControlState();
		}

		/// <summary>
		/// In SessionOnly mode, state goes to the shared session slot. An empty __VIEWSTATE hidden
		/// field is registered when an HtmlForm exists, so the form still posts the field. With
		/// shop forms, the state is also serialized with the user-keyed formatter into the
		/// viewState field before the base persistence runs.
		/// </summary>
		protected override void SavePageStateToPersistenceMedium(object viewState)
		{
			if (ViewStateType == ViewStateEnum.SessionOnly)
			{
				Session["ViewState"] = viewState;
				if (hasHtmlForm)
				{
					ClientScript.RegisterHiddenField("__VIEWSTATE", "");
				}
			}
			else if (hasShopForms)
			{
				LosFormatter los = CreateViewStateFormatter();
				System.IO.StringWriter writer = new System.IO.StringWriter();
				los.Serialize(writer, viewState);
				this.viewState = writer.ToString();
				base.SavePageStateToPersistenceMedium(viewState);
			}
			else
			{
				base.SavePageStateToPersistenceMedium(viewState);
			}
		}


		/// <summary>
		/// All work, including base.Render, happens only when a manager exists; with a null manager
		/// the page writes no output.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			if (shopManager != null)
			{
				shopManager.DebugToDB("Started");
				shopManager.TimeLogStart("Page.Render");
				// Insertion index at the top of the head. For example, with the base tag and both
				// stylesheets: base at 0, newline 1, original schema CSS 2, newline 3, schema CSS
				// 4, newline 5.
				int currentHeaderPosition = 0;
				// When the page has no head, one may be created first (see enforceHtmlHeader),
				// which is why Header is tested again afterwards.
				if (Header == null) 
				{
					enforceHtmlHeader();
				}
				if (Header != null)
				{
					if (this.ShopManager.IsPreviewMode)
					{
						IncludePreviewModeInfo();
					}

					if (this.ShopManager.IsWebAdminSession)
					{
						IncludeInfoForWebAdmin();
					}

					string UrlBase = UrlPath.ResolveAbsoluteUrl("~");

					// The base tag points at the application root resolved from "~" and goes first
					// in the head, so relative URLs after it resolve against the application.
					bool isBaseTagDisabled = getIsBaseTagDisabled();
					if (!isBaseTagDisabled)
					{
						string baseHref = "<base href=\"" + UrlBase + "\"/>";
						Header.Controls.AddAt(currentHeaderPosition, new LiteralControl(baseHref));
						currentHeaderPosition++;
						Header.Controls.AddAt(currentHeaderPosition, new LiteralControl("\r\n"));
						currentHeaderPosition++;
					}
					
					// The schema stylesheet is included by default. The Basic IncludeCss config
					// can turn it off, as can a true SchemaCssLinkUsed page-cache flag, or a
					// SchemaCssLink control among the cached head entries.
					bool IncSchemaCss = true;
					if (this.ShopManager != null && this.ShopManager.GetConfigValue("Basic", "IncludeCss") != null)
						IncSchemaCss = (bool)this.ShopManager.GetConfigValue("Basic", "IncludeCss");

					if (IncSchemaCss && this.ShopManager != null && this.ShopManager.PageCache != null)
					{
						object SchemaUsedObj = this.ShopManager.PageCache["SchemaCssLinkUsed"];

						if (SchemaUsedObj != null && SchemaUsedObj is bool)
							IncSchemaCss = !(bool)SchemaUsedObj;
					}

					if (IncSchemaCss)
					{
						if (this.ShopManager != null && this.ShopManager.IsPageCache("htmlhead"))
						{
							IncSchemaCss = !getIsUsedTagInHead(IncSchemaCss, "SchemaCssLink");
						}
					}


					if (IncSchemaCss)
					{
						// The original schema stylesheet, when set, is linked before the current
						// schema stylesheet, so rules in the current one come later in the
						// cascade.
						if(!string.IsNullOrEmpty(LayInfo.OriginalSchemaPath))
						{
							HtmlLink originalcssLink = new HtmlLink();
							originalcssLink.Href = getStaticFileUrl(LayInfo.OriginalSchemaPath);
							originalcssLink.Attributes["type"] = "text/css";
							originalcssLink.Attributes["rel"] = "stylesheet";
							Header.Controls.AddAt(currentHeaderPosition, originalcssLink);
							currentHeaderPosition++;
							Header.Controls.AddAt(currentHeaderPosition, new LiteralControl("\r\n"));
							currentHeaderPosition++;
						}
						HtmlLink cssLink = new HtmlLink();
						cssLink.Href = getStaticFileUrl(LayInfo.SchemaPath);
						cssLink.Attributes["type"] = "text/css";
						cssLink.Attributes["rel"] = "stylesheet";
						Header.Controls.AddAt(currentHeaderPosition, cssLink);
						currentHeaderPosition++;
						Header.Controls.AddAt(currentHeaderPosition, new LiteralControl("\r\n"));
						currentHeaderPosition++;
					}


					// Cached head entries are single controls or collections of controls. With
					// htmlhead-atstart false, each is appended at the end of the head.
					if (this.ShopManager != null && this.ShopManager.PageCache != null && this.ShopManager.PageCache.Contains("htmlhead"))
					{
						bool headerAtStart = getHtmlHeadAtStartParam();

						int addNr = -1;
						// With htmlhead-atstart true, insertion starts at 0 and rises by one per
						// control. UpdateHeader puts each newline after its control, so three
						// controls end as c1, c2, c3 and then three newlines, all ahead of the
						// base tag. Hashtable enumeration does not follow insertion order.
						if (headerAtStart)
							addNr = 0;
						
						foreach (DictionaryEntry headEntry in (Hashtable)this.ShopManager.PageCache["htmlhead"])
						{
							if (headEntry.Value is System.Collections.ICollection)
							{
								foreach (object htmlItem in (System.Collections.ICollection)headEntry.Value)
								{
									UpdateHeader((Control)htmlItem, addNr);
									if (headerAtStart)
										addNr++;
								}
							}
							else {
								UpdateHeader((Control)headEntry.Value, addNr);
								if (headerAtStart)
									addNr++;
							}
						}
					}

					// Runs after the cached head entries are added, so their links are rewritten
					// too.
					CheckHeaderLinks(UrlBase);
					
					IncludeLiveChatScript();
					
					IncludeCookies2022Template();
				}

				// Runs whether or not a head exists; the script still needs a body control to be
				// attached.
				IncludeScriptWithRegisteredEventHandlers();

				if (this.ShopManager != null && this.ShopManager.IsDataInPageCache("PageBlocks"))
				{
					UpdatePageBlocks();
				}


				shopManager?.TimeLogStart("rendering");
				base.Render(writer);
				shopManager?.TimeLogStop("rendering");

				shopManager?.DebugToDB("Completed");

				if (shopManager != null)
				{
					shopManager.TimeLogStop("Page.Render");
					// The slow-page log is written after the Page.Render timer stops, so that step
					// is included in the logged times.
					saveTimeDebug();
				}

			}
		}

		/// <summary>
		/// Adds the preview script by fixed URL. When the page cache records that unpublished
		/// product data was used, it also adds an inline flag script that carries the nonce when
		/// one is required.
		/// </summary>
		private void IncludePreviewModeInfo()
		{
			if (Header != null)
			{
				HtmlGenericControl previewScript = new HtmlGenericControl("script");
				previewScript.Attributes.Add("type", "text/javascript");
				previewScript.Attributes.Add("src", "/inshop/layout/Libs/JsScripts/preview.js");
				Header.Controls.Add(previewScript);

				bool isDraftProductUsed = StaticFunctions.ConvertToBool(shopManager.LoadDataFromPageCache("IsDraftProductUsed"), false);
				if (isDraftProductUsed)
				{
					HtmlGenericControl draftScript = new HtmlGenericControl("script");
					draftScript.Attributes.Add("type", "text/javascript");
					if (shopManager.IsNonceAttributeRequired)
						draftScript.Attributes.Add("nonce", shopManager.CSPNonce);
					draftScript.InnerHtml = "_previewShowingUnpublishedData=true;";
					Header.Controls.Add(draftScript);
				}
			}
		}

		/// <summary>
		/// Emits a script that defines wmInshop5 with product ID, level ID, bar template and
		/// current action. The bar template comes from the GetValue tag, which replaces the initial
		/// file name. A failure while reading the product or level leaves that ID empty instead of
		/// stopping the render.
		/// </summary>
		private void IncludeInfoForWebAdmin()
		{
			if (Header != null)
			{
				string barTemplate = "ProductDetailSimple.ascx";
				string productUniqueID = "";
				string levelUniqueID = "";
				string action = shopManager.CurrectAction;

				InShopModuleParametersTable pars = new InShopModuleParametersTable();
				pars.Add("PropertyName", "BarTemplate");
				barTemplate = shopManager.ProcessTag("GetValue", pars) as string;

				try
				{
					if (shopManager.ActualSelectedProduct != null)
						productUniqueID = ((SelectedProductPart)shopManager.ActualSelectedProduct).Product.UniqueID;
				}
				catch { }

				try
				{
					if (shopManager.SelectedLevel != null)
						levelUniqueID = shopManager.SelectedLevel.UniqueID;
				}
				catch { }

				HtmlGenericControl script = new HtmlGenericControl("script");
				script.Attributes.Add("type", "text/javascript");
				if (shopManager.IsNonceAttributeRequired)
					script.Attributes.Add("nonce", shopManager.CSPNonce);

				List<string> lines = new List<string>();
				lines.Add("");
				lines.Add("var wmInshop5 = { ");
				lines.Add("  \"ProductUniqueID\": \"" + productUniqueID + "\", ");
				lines.Add("  \"LevelUniqueID\": \"" + levelUniqueID + "\", ");
				lines.Add("  \"BarTemplate\": \"" + barTemplate + "\", ");
				lines.Add("  \"Action\" :\"" + action + "\", ");
				lines.Add("} \r\n");

				script.InnerHtml = string.Join("\r\n", lines);
				Header.Controls.Add(script);
			}
		}

		/// <summary>
		/// Asks the manager's getstaticurl tag for the served URL and falls back to the input when
		/// there is no manager or the tag returns nothing.
		/// </summary>
		string getStaticFileUrl(string url)
		{
			if (shopManager != null)
			{
				InShopModuleParametersTable pars = new InShopModuleParametersTable();
				pars.Add("url", url);
				
				string absPath = shopManager.ProcessTag("getstaticurl", pars) as string;
				if (!string.IsNullOrEmpty(absPath))
					return absPath;
			}
			return url;
		}

		/// <summary>
		/// The page cache maps block keys to controls. Each block's text is read from the cache key
		/// "BLOCK$$" followed by the block key, and it is written into the block's Label only when
		/// it is non-empty.
		/// </summary>
		private void UpdatePageBlocks()
		{
			if (this.ShopManager == null)
				return;

			Dictionary<string, Control> blocks = this.ShopManager.LoadDataFromPageCache("PageBlocks") as Dictionary<string, Control>;

			if (blocks != null)
			{
				foreach (string blockKey in blocks.Keys)
				{
					Label blockCtrl = blocks[blockKey] as Label;

					string id = blockKey;
					string ch = "BLOCK$$" + id;
					string txt = this.ShopManager.LoadDataFromPageCache(ch) as string;

					if (!string.IsNullOrEmpty(txt))
					{
						blockCtrl.Text = txt;
					}
				}
			}
		}

		/// <summary>
		/// Runs only past 3000 ms of elapsed time. It always logs a summary line with URL, method,
		/// action, start time and the longest timed item. The full time log is added past 5000 ms
		/// or for order and cart actions: a 4000 ms addtocart request logs both, while a 4000 ms
		/// page view logs only the summary. Up to 10 long queries are appended.
		/// </summary>
		private void saveTimeDebug()
		{
			if (shopManager.ElapsedTime.TotalMilliseconds > 3000)
			{
				string url = string.Empty;
				string method = "GET";
				if (HttpContext.Current != null)
				{
					url = HttpContext.Current.Request.RawUrl;
					method = HttpContext.Current.Request.HttpMethod;
				}
				string action = shopManager.CurrectAction;

				string longestActionName = shopManager.GetLongestTimeLongItem();

				shopManager.LogToDB("Dlouha stranka: " + url + ", trvani: " + shopManager.ElapsedTime.TotalMilliseconds +
					" ms, method: " + method + ", action: " + action + ", zahajeno: " + this._Started,
					"Nejdelsi akce: " + longestActionName);

				if ((shopManager.ElapsedTime.TotalMilliseconds > 5000) || (action.ToLower() == "dosubmitorder") ||
					(url.ToLower().Contains("addproducttocart")) || url.ToLower().Contains("addtocart") ||
					(action.ToLower() == "addtocart") || (action.ToLower() == "addproducttocart") ||
					(action.ToLower() == "addconfigurableassemblytocart"))
				{
					string timeLog = shopManager.GetFullTimeLog();
					shopManager.LogToDB(action + " times: ", timeLog);
				}
				
				string longQueryLog = string.Empty;
				if (shopManager.DBEngine != null && shopManager.DBEngine.LongQueries.Count > 0)
				{
					for (int i = 0; i < Math.Min(shopManager.DBEngine.LongQueries.Count, 10); i++)
					{
						longQueryLog += shopManager.DBEngine.LongQueries[i].Duration.TotalMilliseconds + " ms: " + shopManager.DBEngine.LongQueries[i].Cmd + " || \n";
					}
					shopManager.LogToDB("  Dlouhe dotazy (" + shopManager.DBEngine.LongQueries.TotalCount + ", " + shopManager.DBEngine.LongQueries.TotalDuration.TotalMilliseconds + " ms)", longQueryLog);
				}
			}
		}

		/// <summary>
		/// Live chat is added only when LIVECHAT Enabled (default false) and Force (default true)
		/// are both on and a head exists. A true LiveChatIncluded page-cache flag prevents a second
		/// copy. The control type is created at run time by name and appended to the head.
		/// </summary>
		private void IncludeLiveChatScript()
		{
			if (this.ShopManager == null)
				return;

			bool isEnabled = (bool)this.ShopManager.GetConfigValue("LIVECHAT", "Enabled", typeof(bool), false);
			bool isForced = (bool)this.ShopManager.GetConfigValue("LIVECHAT", "Force", typeof(bool), true);
			
			if (isEnabled && isForced && (Header != null))
			{
				bool includeLiveChat = true;
				
				object liveChatIncludedObj = this.ShopManager.PageCache["LiveChatIncluded"];
				if (liveChatIncludedObj != null && liveChatIncludedObj is bool)
					includeLiveChat = !(bool)liveChatIncludedObj;
				
				if (includeLiveChat)
				{
					System.Runtime.Remoting.ObjectHandle liveChat = Activator.CreateInstance("TestovaciTagy", "Quaretix.InShop.Modules.IncludeLiveChat");
					Control liveChatControl = liveChat.Unwrap() as Control;
							
					Header.Controls.Add(liveChatControl);
				}
			}
		}

		/// <summary>
		/// Only a boolean true in the page cache counts; a missing or non-boolean value gives
		/// false.
		/// </summary>
		private bool getHtmlHeadAtStartParam()
		{
			object val = shopManager.LoadDataFromPageCache("htmlhead-atstart");
			if ((val != null) && (val is Boolean))
				return (bool)val;
			else
				return false;
		}

		/// <summary>
		/// Create default Html Header
		/// </summary>
		private void enforceHtmlHeader()
		{
			// Reached only when the page has no head, and it acts only when the cached page
			// parameters define EnforceShopHead as true.
			InShopModuleParametersTable parameters = shopManager.LoadDataFromPageCache("parameters") as InShopModuleParametersTable;

			if ((parameters != null) && (parameters.IsDefined("EnforceShopHead", false)))
			{
				bool isEnforce = (bool)parameters.GetValue("EnforceShopHead", typeof(bool), false);
				if (isEnforce)
				{
					createEmptyHtmlHeader();
				}
			}
		}

		/// <summary>
		/// Prefers an html HtmlControl and puts the new head as its first child. Otherwise it looks
		/// for a literal whose text contains "&lt;html" in any case and inserts the head directly
		/// after it in the same parent. When neither is found, no head is added.
		/// </summary>
		private void createEmptyHtmlHeader()
		{
			HtmlControl html = findHtmlControl(this, "html", 5);
			if (html != null)
			{
				HtmlHead header = new HtmlHead();
				html.Controls.AddAt(0, header);
			}
			else
			{
				LiteralControl htmlTag = (LiteralControl)findLiteralControl(this, "<html", 5);
				if (htmlTag != null)
				{
					HtmlHead header = new HtmlHead();
					int index = htmlTag.Parent.Controls.IndexOf(htmlTag);
					htmlTag.Parent.Controls.AddAt(index + 1, header);
				}
			}
		}

		private HtmlControl findHtmlControl(Control parent, string tagName, int maxDeep)
		{
			HtmlControl result = findHtmlControl(parent, tagName, 0, maxDeep);
			return result;
		}

		/// <summary>
		/// Checks every direct child first, so a match at the current level beats a deeper one.
		/// Then it recurses into the children in order while deepLevel is below maxDeep. Callers
		/// pass 5, so children are inspected at six levels (0 to 5). A maxDeep of -1 limits the
		/// search to direct children. Tag names are compared case-insensitively.
		/// </summary>
		private HtmlControl findHtmlControl(Control parent, string tagName, int deepLevel, int maxDeep)
		{
			foreach (Control ctrl in parent.Controls)
			{
				if (ctrl is HtmlControl)
				{
					HtmlControl hc = ctrl as HtmlControl;
					if (hc.TagName.ToLower() == tagName.ToLower())
						return hc;
				}
			}

			if ((maxDeep > -1) && (deepLevel < maxDeep))
			{
				foreach (Control ctrl in parent.Controls)
				{
					HtmlControl result = findHtmlControl(ctrl, tagName, deepLevel + 1, maxDeep);
					if (result != null)
						return result;
				}
			}
			return null;
		}

		private LiteralControl findLiteralControl(Control parent, string containedText, int maxDeep)
		{
			LiteralControl result = findLiteralControl(parent, containedText, 0, maxDeep);
			return result;
		}

		/// <summary>
		/// Same search order as findHtmlControl, matching literals whose text contains the given
		/// text, ignoring case.
		/// </summary>
		private LiteralControl findLiteralControl(Control parent, string containedText, int deepLevel, int maxDeep)
		{
			foreach (Control ctrl in parent.Controls)
			{
				if (ctrl is LiteralControl)
				{
					LiteralControl hc = ctrl as LiteralControl;
					if (hc.Text.ToLower().Contains(containedText.ToLower()))
						return hc;
				}
			}

			if ((maxDeep > -1) && (deepLevel < maxDeep))
			{
				foreach (Control ctrl in parent.Controls)
				{
					LiteralControl result = findLiteralControl(ctrl, containedText, deepLevel + 1, maxDeep);
					if (result != null)
						return result;
				}
			}
			return null;
		}		

		/// <summary>
		/// Reads the head's basedisabled attribute and removes it so it is not rendered. "1" or
		/// "true" in any case disable the base tag; any other non-empty value is still removed but
		/// leaves the tag on.
		/// </summary>
		private bool getIsBaseTagDisabled()
		{
			if (Header.Attributes != null)
			{
				string val = Header.Attributes["basedisabled"];
				if (!string.IsNullOrEmpty(val))
				{
					val = val.ToLower();
					Header.Attributes.Remove("basedisabled");
					return ((val == "1") || (val == "true"));
				}

			}
			return false;
		}

		/// <summary>
		/// Matches cached head entries by the short runtime type name, looking into collections one
		/// level deep. Callers check that the htmlhead cache entry exists before calling.
		/// </summary>
		private bool getIsUsedTagInHead(bool inclCss, string tagName)
		{
			foreach (DictionaryEntry headEntry in (Hashtable)this.ShopManager.PageCache["htmlhead"])
			{
				if (headEntry.Value is System.Collections.ICollection)
				{
					foreach (object htmlItem in (System.Collections.ICollection)headEntry.Value)
					{
						if (htmlItem.GetType().Name == tagName)
						{
							return true;
						}
					}
				}
				else {
					if (headEntry.Value.GetType().Name == tagName)
					{
						return true;
					}
				}
			}
			return false;
		}
		
		/// <summary>
		/// Static, so the setting is read once and shared by all pages for the life of the app
		/// domain; later changes to the setting are not seen here.
		/// </summary>
		private static System.Nullable<bool> _AppendTimestampToStaticFilesEnabled;
		public bool AppendTimestampToStaticFilesEnabled
		{
			get
			{
				if (!_AppendTimestampToStaticFilesEnabled.HasValue)
				{
					_AppendTimestampToStaticFilesEnabled = getWebConfigValue("StaticContent.AppendTimestamp", true);
				}
				return _AppendTimestampToStaticFilesEnabled.Value;
			}
		}

        /// <summary>
        /// Only HtmlLink controls directly in the head are processed. With timestamping on, a local
        /// href without "timestamp" and ending in .css or .js (case-sensitive) is passed through
        /// getstaticurl. Then hrefs starting with "~" or "/" are made app-absolute, other local
        /// hrefs are combined with UrlBase, and external ones stay as they are.
        /// </summary>
        private void CheckHeaderLinks(string UrlBase)
        {
            foreach (Control item in Header.Controls)
            {
                if (item is HtmlLink)
                {
                    HtmlLink link = item as HtmlLink;
                    try
                    {
                        if (AppendTimestampToStaticFilesEnabled)
                        {
                            if (!string.IsNullOrEmpty(link.Href) && !IsExternalLink(link.Href))
                            {
                                if (!link.Href.Contains("timestamp"))
                                {
                                    string ext = UrlPath.GetExtension(link.Href);
                                    if (ext == ".css" || ext == ".js")
                                    {
                                        link.Href = getStaticFileUrl(link.Href);
                                    }
                                }
                            }
                        }

                        if (link.Href.StartsWith("~") || link.Href.StartsWith("/"))
                            link.Href = UrlPath.MakeVirtualPathAppAbsolute(link.Href);
                        else if (!IsExternalLink(link.Href))
                            link.Href = UrlPath.SimpleCombine(UrlBase, link.Href);
                    }
                    catch (ArgumentOutOfRangeException e)
                    {
                        if (e.ParamName != "virtualPath")
                            throw e;
                    }
                    catch (Exception e)
                    {
                        if (shopManager != null)
                            shopManager.LogToDB(e);
                    }
                }
            }
        }

		private static bool IsExternalLink(string url)
		{
			return url.ToLower().StartsWith("http://") || url.ToLower().StartsWith("https://") || url.StartsWith("//");
		}

		#endregion

		public override void VerifyRenderingInServerForm(Control control)
		{
			if (!inServerForm)
			{
				base.VerifyRenderingInServerForm(control);
			}
		}
		
		protected override void OnUnload(EventArgs e)
		{
			if (shopManager!=null) shopManager.DebugToDB("Page processing completed");
			base.OnUnload(e);
		}

		/// <summary>
		/// For a request-validation error: create a manager if needed, store a new validation
		/// exception in session, release the page, raise the three error counters and redirect to
		/// the same host and path over http with action=showerror. Other HTTP errors get a short
		/// text reply. The finally block runs even when Response.Redirect ends the request.
		/// </summary>
		protected override void OnError(EventArgs e)
		{
			try
			{ 
				Exception svrError = Server.GetLastError().GetBaseException();
				
				if (svrError is HttpRequestValidationException)
				{
					InitializeComponent();
					this.ShopManager.SaveDataToSession("error", new HttpRequestValidationException());
					ShopBasePageUnload(this, e);
					Quaretix.InShop.ShopManager.ShopManager.ErrorPages24HoursCounter.IncCounter();
					Quaretix.InShop.ShopManager.ShopManager.ErrorPages1HourCounter.IncCounter();
					Quaretix.InShop.ShopManager.ShopManager.ErrorPages10MinsCounter.IncCounter();
					Response.Redirect("http://" + Request.Url.Host + Request.Url.AbsolutePath + "?action=showerror");
					
				}
				else if (svrError is HttpException)
				{
					Response.Write("Nenene");	
				}
			}
			finally
			{
				ShopBasePageUnload(this, e);
				base.OnError(e);
			}
		}
		
		/// <summary>
		/// Creates the manager only once per page. Page counters are raised, and robots do not
		/// count toward the user-page counter. Tokens for the unfinished-page counters are taken
		/// now and released in ShopBasePageUnload. Long-page tokens are taken now and raised at
		/// unload only if processing took longer than 10 or 30 seconds.
		/// </summary>
		private void InitializeComponent()
		{
			if (shopManager == null)
			{
				_requestStartTime = DateTime.Now;
				if (!Quaretix.InShop.ShopManager.ShopManager.IsRobot())
					Quaretix.InShop.ShopManager.ShopManager.UserPages1HourCounter.IncCounter();
				_unfinished24CounterToken = Quaretix.InShop.ShopManager.ShopManager.UnfinishedPages24HoursCounter.IncCounter();
				_unfinished1CounterToken = Quaretix.InShop.ShopManager.ShopManager.UnfinishedPages1HourCounter.IncCounter();
				_unfinished10CounterToken = Quaretix.InShop.ShopManager.ShopManager.UnfinishedPages10MinsCounter.IncCounter();
				
				_long30sPages10Token = Quaretix.InShop.ShopManager.ShopManager.Long30sPages10MinsCounter.GetToken();
				_long30sPages60Token = Quaretix.InShop.ShopManager.ShopManager.Long30sPages1HourCounter.GetToken();
				_long30sPages24Token = Quaretix.InShop.ShopManager.ShopManager.Long30sPages24HoursCounter.GetToken();

				_long10sPages10Token = Quaretix.InShop.ShopManager.ShopManager.Long10sPages10MinsCounter.GetToken();
				_long10sPages60Token = Quaretix.InShop.ShopManager.ShopManager.Long10sPages1HourCounter.GetToken();
				_long10sPages24Token = Quaretix.InShop.ShopManager.ShopManager.Long10sPages24HoursCounter.GetToken();
				
				Quaretix.InShop.ShopManager.ShopManager.Pages10MinsCounter.IncCounter();
				Quaretix.InShop.ShopManager.ShopManager.Pages1HourCounter.IncCounter();
				Quaretix.InShop.ShopManager.ShopManager.Pages24HoursCounter.IncCounter();
				
				
				Quaretix.InShop.ShopManager.ShopManager.SaveAvailabilityCounters(false);

				string strUrl = string.Empty;
				if ((HttpContext.Current != null) && (HttpContext.Current.Request != null))
					strUrl = "(" + HttpContext.Current.Request.RawUrl + ")";

				shopManager = new ShopManager("ShopBasePage" + strUrl) ;
				shopManager.Page = this;
				shopManager.BusinessCore.ServerMode = true;
			}
		}
		
		/// <summary>
		/// An exact HtmlTitle, HtmlMeta or HtmlLink first removes its existing counterpart, so the
		/// cached control replaces it instead of duplicating it. An index of -1 appends; otherwise
		/// the control goes to the index and its newline to index + 1.
		/// </summary>
		private void UpdateHeader(Control ctrl, int index)
		{
			if (Header != null)
			{
				if (ctrl.GetType() == typeof (HtmlTitle) || ctrl.GetType() == typeof(HtmlMeta) || ctrl.GetType()== typeof(HtmlLink))
					RemoveHeaderControl(ctrl);
				
				if(ctrl is HtmlMeta)
				{
					HtmlMeta meta = ctrl as HtmlMeta;
					if (!string.IsNullOrEmpty(meta.HttpEquiv) && meta.HttpEquiv.ToLower()=="refresh")
					{
						string val = meta.Content;
						meta.Content = val;
					}
				}
				
				if (index == -1)
				{
					Header.Controls.Add(ctrl);
					Header.Controls.Add(new System.Web.UI.LiteralControl("\r\n"));
				}
				else
				{
					Header.Controls.AddAt(index, ctrl);
					Header.Controls.AddAt(index + 1, new System.Web.UI.LiteralControl("\r\n"));
				}
			}
		}

		/// <summary>
		/// Removes only the first direct head child of exactly the given type.
		/// </summary>
		private void RemoveControl(Type type)
		{
			if (Header != null)
			{
				ControlCollection cc = Header.Controls;
				foreach (Control ctrl in cc)
					if (ctrl.GetType() == type)
					{
						Header.Controls.Remove(ctrl);
						break;
					}
			}
		}

		/// <summary>
		/// The answer is computed once per page instance and cached, so later changes to the head,
		/// such as flattening it into a literal, do not change it.
		/// </summary>
		private bool headerContainsIncludeTemplate()
		{
			if (!_headerContainsIncludeTemplate.HasValue)
			{
				_headerContainsIncludeTemplate = false;
				if (Header != null)
				{
					foreach (Control ctrl in Header.Controls)
					{
						if (ctrl.GetType().Name.ToLower() == "includetemplate" || ctrl.GetType().Name.ToLower() == "calltemplate")
						{
							_headerContainsIncludeTemplate = true;
							break;
						}
					}
				}
			}
			return _headerContainsIncludeTemplate.Value;
		}
		private System.Nullable<bool> _headerContainsIncludeTemplate = null;
		
		/// <summary>
		/// After the head is flattened into a single literal, these hold its HTML text and the
		/// flag, so later removals work on the text instead of the control tree.
		/// </summary>
		private string _headerInnerSource = string.Empty;
		private bool _headerRendered = false;
		
		/// <summary>
		/// First tries to remove the matching control from the control tree. If it is not found and
		/// the head contains include or call templates, the whole head is rendered to HTML once,
		/// the matching tag is cut from that text, and all head controls are replaced by one
		/// literal with ID "mainheadersource". After flattening, every later call cuts its matching
		/// tag from that literal's text.
		/// </summary>
		private void RemoveHeaderControl(Control controlToRemove)
		{
			if (Header != null)
			{
				bool removed = RemoveControlEx(controlToRemove, Header.Controls, false);
				
				if ( (!_headerRendered) && (!removed) )
				{
					if (!removed)
					{
						if (headerContainsIncludeTemplate())
						{
							string UrlBase = UrlPath.ResolveAbsoluteUrl("~");
							_headerInnerSource = Quaretix.InShop.Misc.General.StaticFunctions.RenderControlContent(Header, UrlBase);
							_headerInnerSource = removeHtmlTag(controlToRemove, _headerInnerSource);
											
							Header.Controls.Clear();
							LiteralControl LCtrl = new LiteralControl();
							LCtrl.ID = "mainheadersource";
							LCtrl.Text = _headerInnerSource;
							Header.Controls.Add(LCtrl);
							_headerRendered = true;
						}
					}
				}

				if (_headerRendered)
				{
					LiteralControl lit = Header.FindControl("mainheadersource") as LiteralControl;
					if (lit != null)
					{
						_headerInnerSource = removeHtmlTag(controlToRemove, _headerInnerSource);
						lit.Text = _headerInnerSource;
					}
				}
			}
		}

		/// <summary>
		/// Remove htmlcontrol(like title, link or meta) from control tree
		/// </summary>
		/// <param name="controlToRemove">control, which will be deleted</param>
		/// <param name="controlsCollection">control(collection) where will be searched for control to delete</param>
		/// <returns>true if control is found in controlsCollection and deleted</returns>
		private bool RemoveControlEx(Control controlToRemove, ControlCollection controlsCollection, bool checkLiterals)
		{    
			// Include and call templates are searched through their first child's controls. Other
			// containers are searched recursively, except titles and metas. Each match is removed
			// and the loop exits at once, so the enumerator is not used after the collection
			// changes.
			foreach (Control ctrl in controlsCollection)
			{
				if (ctrl.GetType().Name.ToLower() == "includetemplate" || ctrl.GetType().Name.ToLower() == "calltemplate")
				{
					if ((ctrl.Controls.Count > 0) && (RemoveControlEx(controlToRemove, ctrl.Controls[0].Controls, false)))
					{
						return true;
					}
				}
				else if (ctrl.GetType() == controlToRemove.GetType())
				{
					if (ctrl.GetType() == typeof(HtmlTitle))
					{
						controlsCollection.Remove(ctrl);
						break;
					}
					else if (ctrl.GetType() == typeof(HtmlMeta) && controlToRemove is HtmlMeta)
					{
						// Meta matching order: equal name, ignoring case; else, when the existing
						// meta has no name, equal http-equiv; else, when it has no name, equal
						// "property" attribute. For example, a cached meta named "description"
						// replaces the existing description meta whatever its content.
						HtmlMeta origMeta = (HtmlMeta)ctrl;
						HtmlMeta replacement = (HtmlMeta)controlToRemove;
						if (!String.IsNullOrEmpty(origMeta.Name) &&
								origMeta.Name.Equals(replacement.Name,
								StringComparison.OrdinalIgnoreCase))
						{
							controlsCollection.Remove(ctrl);
							return true;
						}
						else if (String.IsNullOrEmpty(origMeta.Name) &&
								!String.IsNullOrEmpty(origMeta.HttpEquiv) &&
								origMeta.HttpEquiv.Equals(replacement.HttpEquiv,
								StringComparison.OrdinalIgnoreCase))
						{
							controlsCollection.Remove(ctrl);
							return true;
						}
						else if (String.IsNullOrEmpty(origMeta.Name))
						{
							string origProperty = origMeta.Attributes["property"];
							string replProperty = replacement.Attributes["property"];
							if (!String.IsNullOrEmpty(origProperty) && String.Compare(origProperty, replProperty, true) == 0)
							{
								controlsCollection.Remove(ctrl);
								return true;
							}
						}
					}
				}
				else if (!(ctrl is HtmlTitle) && !(ctrl is HtmlMeta) && ctrl.HasControls())
				{
					if (RemoveControlEx(controlToRemove, ctrl.Controls, false))
					{
						return true;
					}
				}
			}
			return false;
		}
		
		/// <summary>
		/// Cuts a title, or a meta identified by name, http-equiv and property, out of HTML text.
		/// Any other control type leaves the text unchanged.
		/// </summary>
		private string removeHtmlTag(Control controlToRemove, string htmlSource)
		{
			string result = htmlSource;
			if (controlToRemove.GetType() == typeof(HtmlTitle))
			{
				result = SafeHtml.RemoveHtmlTitle(htmlSource);
				return result;
			}
			else if (controlToRemove.GetType() == typeof(HtmlMeta))
			{
				HtmlMeta meta = (HtmlMeta)controlToRemove;
				string property = meta.Attributes["property"];
				result = SafeHtml.RemoveHtmlMeta(htmlSource, meta.Name, meta.HttpEquiv, property);
				return result;
			}
			else
				return result;
		}

		/// <summary>
		/// Normal case: pick the Layout template, else the first template, else the default layout
		/// when a layout is included. Load it under the directory lock and instantiate it into
		/// dummy. Other outcomes write the response here: JSON ends the request at once, while 304
		/// and redirect end it at the bottom after unloading and flushing. Response.End stops the
		/// request thread.
		/// </summary>
		private void GetLayoutInfo()
		{
			bool redirected = false;
			bool notchanged = false;

			shopManager.TimeLogStart("GetLayoutInfo");
			shopManager.DebugToDB("Started");
			
			LayInfo = this.ShopManager.GetLayoutInfo(System.Web.HttpContext.Current.Request);
			if (LayInfo != null)
			{
				if ((!LayInfo.Redirected) && (!LayInfo.ReturnNotChanged) && (!LayInfo.ReturnJSON))
				{
					string currentTemp = shopManager.CurrentTemplate;

					string templPath = LayInfo.GetTemplatePathByPosition(GlobalConstants.TemplatePosition.Layout);
					if (string.IsNullOrEmpty(templPath))
						templPath = LayInfo.GetFirstTemplatePath();
					
					if (string.IsNullOrEmpty(templPath) && LayInfo.LayoutIncluded)
					{
						shopManager.DebugToDB("Layout Template is empty!!");
						templPath = "~\\layout\\templates\\default\\layout.ascx";
					}
					
					// A template path whose file does not exist leaves the page without a layout
					// and raises no error.
					if (System.IO.File.Exists(Server.MapPath(templPath)))
					{
						shopManager.DebugToDB("loadTemplate " + templPath);
						
						try
						{
							// CurrentTemplate points at the layout while it loads and is restored
							// in finally, but only when the previous value was non-empty.
							shopManager.CurrentTemplate = templPath;
	
							ITemplate t = null;
							TemplateLock lockObject;
							if (LockTemplate(templPath, out lockObject))
							{
								try
								{
									DateTime started = DateTime.Now;
									shopManager.TimeLogStart("ShopBasePage.loadTemplate " + templPath);
									t = this.Page.LoadTemplate(templPath);
									shopManager.TimeLogStop("ShopBasePage.loadTemplate " + templPath);
									
									TimeSpan templateLoadTime = DateTime.Now - started;
									
									// Loads slower than 1000 ms are logged as compilations with
									// their duration and path.
									if (templateLoadTime.TotalMilliseconds > 1000)
										shopManager.LogToDB(string.Format("Templates compilated, time: {0}, Template: {1}", templateLoadTime, templPath));

									shopManager.DebugToDB("template loaded");
								}
								finally
								{
									// The lock is released as soon as the template is loaded;
									// instantiating it happens outside the lock.
									UnlockTemplate(lockObject);
								}
								
								dummy = new System.Web.UI.Control();
								shopManager.DebugToDB("instantiating template");
								
								shopManager.TimeLogStart("ShopBasePage.InstantiateIn " + templPath);
								t.InstantiateIn(dummy);
								shopManager.TimeLogStop("ShopBasePage.InstantiateIn " + templPath);
								
								shopManager.DebugToDB("template instantiated");
								
								Control includeInContainer = null;
								// When the first page control is a MasterPage, the template goes
								// into the control with ID "Container" if one exists, otherwise
								// into the page itself.
								if (Controls.Count > 0 && Controls[0] is MasterPage)
									includeInContainer = StaticFunctions.FindControlRecursive(this, "Container");


								if (includeInContainer == null)
									includeInContainer = this;
								
								shopManager.DebugToDB("including template " + templPath);
								includeInContainer.Controls.Add(dummy);
								shopManager.DebugToDB("template included " + templPath);
								
							}
							else
							{
								// A false result from LockTemplate is handled like a 304, and the
								// request is ended below.
								notchanged = true;
							}
						}
						finally
						{
							if (!string.IsNullOrEmpty(currentTemp))
								shopManager.CurrentTemplate = currentTemp;
						}
					}
				}
				else
				{
					if (LayInfo.ReturnJSON)
					{
						// JSON responses always get status 200; the body is written only when an
						// action result exists.
						Response.Status = "200 OK";
						
						if (LayInfo.ActionResult != null)
						{
							string resultJson = getJSONResult();
							Response.Write(resultJson);
						}
						
						saveTimeDebug();
						
						this.ShopBasePageUnload(this, System.EventArgs.Empty);
						Response.End();
                    }
					else if (LayInfo.ReturnNotChanged)
					{
						Response.StatusCode = 304;
						Response.SuppressContent = true;
					}
					else
					{
						saveTimeDebug();
						if (!string.IsNullOrEmpty(LayInfo.RedirectStatus))
							Response.Status = LayInfo.RedirectStatus;
						else
							Response.Status = "302 Found";
						Response.RedirectLocation = LayInfo.RedirectUrl;
						if (!string.IsNullOrEmpty(LayInfo.RedirectReason))
							Response.AddHeader("x-inshop-redirectreason", LayInfo.RedirectReason);
						Response.Write("<html><head><title>Object moved</title></head><body>\r\n");
						Response.Write("<h2>Object moved to <a href=\"" + LayInfo.RedirectUrl + "\">here</a>.</h2>\r\n");
						Response.Write("</body></html>\r\n");
						redirected = true;
					}
				}
				
				if (shopManager != null)
					shopManager.DebugToDB("Completed");
			}

			if (shopManager != null)
				shopManager.TimeLogStop("GetLayoutInfo");
			
			if (redirected || notchanged)
			{
				this.ShopBasePageUnload(this, System.EventArgs.Empty);

				// Flushing is skipped for a disconnected client; End still runs.
				if (Response.IsClientConnected)
					Response.Flush();

				Response.End();
			}
		}

		/// <summary>
		/// Keyed by the template's directory in upper case, so all templates in one directory share
		/// a lock and "c:\a\x.ascx" and "C:\A\y.ascx" use the same entry.
		/// </summary>
		private static ConcurrentDictionary<string, TemplateLock> _templateLocks = new ConcurrentDictionary<string, TemplateLock>();
		/// <summary>
		/// The Monitor target for one template directory. The waiting count and start time are read
		/// and written with Interlocked.
		/// </summary>
		public class TemplateLock
		{
			long _WaitingCounter = 0;
			long _lockStart = System.DateTime.Now.Ticks;
			
			/// <summary>
			/// Restamps the start time only when no one is waiting, so LockStart marks when waiting
			/// began.
			/// </summary>
			internal void IncWaitingCounter()
			{
				if (WaitingCounter == 0)
				{
					Interlocked.Exchange(ref _lockStart, System.DateTime.Now.Ticks);
				}

				Interlocked.Increment(ref _WaitingCounter);
			}
			
			internal void DecWaitingCounter()
			{
				Interlocked.Decrement(ref _WaitingCounter);
			}
			
			/// <summary>
			/// Clears the waiting count and restamps the start, so the next wait is timed from now.
			/// </summary>
			internal void ResetWaitingCounter()
			{
				Interlocked.Exchange(ref _WaitingCounter, 0);
				Interlocked.Exchange(ref _lockStart, System.DateTime.Now.Ticks);
			}
			
			public long WaitingCounter
			{
				get { return Interlocked.Read(ref this._WaitingCounter); }
			}	
			
			public DateTime LockStart
			{
				get
				{
					long lockStart = Interlocked.Read(ref this._lockStart);
					DateTime res = new DateTime(lockStart);
					return res;
				}
			}
		}

		/// <summary>
		/// A lock whose LockStart is more than 10 minutes old is replaced by a new instance. A
		/// thread still holding the old monitor then no longer blocks newcomers, who wait on the
		/// new object. For example, a lock last reset 11 minutes ago is swapped out on the next
		/// call.
		/// </summary>
		public static TemplateLock getTemplateLock(string templatePath)
		{
			string templateDir = System.IO.Path.GetDirectoryName(templatePath);
			string templDirUpper = templateDir.ToUpper();
			
			TemplateLock lockObject = _templateLocks.GetOrAdd(templDirUpper, new TemplateLock());
			if ((System.DateTime.Now - lockObject.LockStart).TotalMinutes > 10)
			{
				_templateLocks.TryRemove(templDirUpper, out lockObject);
				
				//recreate template lock
				lockObject = _templateLocks.GetOrAdd(templDirUpper, new TemplateLock());
			}
			return lockObject;
		}
		
		/// <summary>
		/// Writes `,"data": &lt;rendered&gt;` to the response. It uses the Json template when
		/// configured; for the viewtemplate action it uses the Part1 template, falling back to the
		/// Json position. JSONResult is on only while rendering and is switched off in finally.
		/// </summary>
		private void appendJSONDataByTemplateToResponse()
		{
			if (LayInfo.TemplatesPath[GlobalConstants.TemplatePosition.Json.ToString()] != null)
			{
				string dataTemplPath = LayInfo.TemplatesPath[GlobalConstants.TemplatePosition.Json.ToString()].ToString();
				string templPath = shopManager.GetTemplatePath(dataTemplPath.Trim(), GlobalConstants.TemplatePosition.Json, shopManager.ActualTemplateSetDirectory);
				if (!string.IsNullOrEmpty(templPath))
				{
					string valueObj = string.Empty;
					
					shopManager.JSONResult = true;
					try
					{
						valueObj = shopManager.RenderFromTemplate(templPath);
					}
					finally 
					{
						shopManager.JSONResult = false;
					}
					
					Response.Write(",");
					Response.Write(string.Format("\"data\": {0}", valueObj));
				}
			}
			else if (shopManager.CurrectAction == "viewtemplate")
			{
				string dataTemplPath = LayInfo.GetTemplatePathByPosition(GlobalConstants.TemplatePosition.Part1);
				string templPath = shopManager.GetTemplatePath(dataTemplPath.Trim(), GlobalConstants.TemplatePosition.Part1, shopManager.ActualTemplateSetDirectory);
				if (string.IsNullOrEmpty(templPath))
					templPath = shopManager.GetTemplatePath(dataTemplPath.Trim(), GlobalConstants.TemplatePosition.Json, shopManager.ActualTemplateSetDirectory);

				if (!string.IsNullOrEmpty(templPath))
				{
					string valueObj = string.Empty;
					
					shopManager.JSONResult = true;
					try
					{
						valueObj = shopManager.RenderFromTemplate(templPath);
					}
					finally 
					{
						shopManager.JSONResult = false;
					}
					
					Response.Write(",");
					Response.Write(string.Format("\"data\": {0}", valueObj));
				}
			}
		}
		
		
		/// <summary>
		/// Same template choice as appendJSONDataByTemplateToResponse, but returns the rendered
		/// text, or an empty string when no template path resolves.
		/// </summary>
		private string GetJSONPageByTemplateToResponse()
		{
			string returnValue = string.Empty;

			if (LayInfo.TemplatesPath[GlobalConstants.TemplatePosition.Json.ToString()] != null)
			{
				string dataTemplPath = LayInfo.TemplatesPath[GlobalConstants.TemplatePosition.Json.ToString()].ToString();
				string templPath = shopManager.GetTemplatePath(dataTemplPath.Trim(), GlobalConstants.TemplatePosition.Json, shopManager.ActualTemplateSetDirectory);
				if (!string.IsNullOrEmpty(templPath))
				{
					shopManager.JSONResult = true;
					try
					{
						returnValue = shopManager.RenderFromTemplate(templPath);
					}
					finally
					{
						shopManager.JSONResult = false;
					}
				}
			}
			else if (shopManager.CurrectAction == "viewtemplate")
			{
				string dataTemplPath = LayInfo.GetTemplatePathByPosition(GlobalConstants.TemplatePosition.Part1);
				string templPath = shopManager.GetTemplatePath(dataTemplPath.Trim(), GlobalConstants.TemplatePosition.Part1, shopManager.ActualTemplateSetDirectory);
				if (string.IsNullOrEmpty(templPath))
					templPath = shopManager.GetTemplatePath(dataTemplPath.Trim(), GlobalConstants.TemplatePosition.Json, shopManager.ActualTemplateSetDirectory);

				if (!string.IsNullOrEmpty(templPath))
				{
					shopManager.JSONResult = true;
					try
					{
						returnValue = shopManager.RenderFromTemplate(templPath);
					}
					finally
					{
						shopManager.JSONResult = false;
					}

				}
			}
			return returnValue;
		}
		
		/// <summary>
		/// Builds the JSON reply by concatenation. The message is the SystemMessage translated
		/// through GetTextValue, or the ErrorMessages tag when only a code exists, or the code's
		/// text when the message is empty or looks like an exception. Message constants are then
		/// substituted. For example, a success with message "Saved" and nothing else gives
		/// {"result": true, "msg": "Saved"}.
		/// </summary>
		private string getJSONResult()
		{
			string result = "{";
			result += string.Format("\"result\": {0}", this.LayInfo.ActionResult.Result.ToString().ToLower());
			string msg = LayInfo.ActionResult.SystemMessage;
			string msgTxt = this.ShopManager.GetTextValue(msg);
			if (!string.IsNullOrEmpty(msgTxt))
				msg = msgTxt;

			if (!string.IsNullOrEmpty(LayInfo.ActionResult.SystemMessageCode))
			{
				if (string.IsNullOrEmpty(LayInfo.ActionResult.SystemMessage))
					msg = shopManager.ProcessTag("ErrorMessages", new InShopModuleParametersTable()) as string;
				if (string.IsNullOrEmpty(msg) || isExceptionMessage(msg))
					msg = shopManager.GetTextValue(LayInfo.ActionResult.SystemMessageCode);
			}

			if (this.ShopManager.SystemMessageConsts!= null && this.ShopManager.SystemMessageConsts.Count > 0)
			{
				msg = this.ReplaceMessageConsts(msg, this.ShopManager.SystemMessageConsts);
			}
			
			// On failure, the error falls back to the message when the error is empty or
			// exception-like. "{0}" in the error is replaced with the msgConst value from the
			// result data. The text is escaped by doubling backslashes, escaping quotes, writing
			// CRLF pairs as \b and tabs as \t.
			if (!LayInfo.ActionResult.Result)
			{
				string err = LayInfo.ActionResult.Error;
				if ((string.IsNullOrEmpty(err) || isExceptionMessage(err)) && (!string.IsNullOrEmpty(msg)))
					err = msg;
				
				string errConst = string.Empty;
				if (LayInfo.ActionResult.ResultData["msgConst"] != null)
					errConst = LayInfo.ActionResult.ResultData["msgConst"].ToString();
				
				string strToolkitErr = string.Empty;
				if (err != null)
				{
					err = err.Replace("{0}", errConst);
					strToolkitErr =  err.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r\n", "\\b").Replace("\t", "\\t");
				}
				else
				{
					strToolkitErr = "no error found";
				}
				result += string.Format(", \"error\": \"{0}\"", strToolkitErr);
			}
			
			// The message is included only on success; on failure it has already been folded into
			// "error".
			if (!string.IsNullOrEmpty(msg) && LayInfo.ActionResult.Result)
			{
				result += string.Format(", \"msg\": \"{0}\"", msg.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r\n", "\\b").Replace("\t", "\\t"));
			}
			
			if (!string.IsNullOrEmpty(LayInfo.ActionResult.SystemMessageCode))
			{
				result += string.Format(", \"msgcode\": \"{0}\"", LayInfo.ActionResult.SystemMessageCode);
			}
			
			// Only string keys of the result data are written, each value converted by
			// ValueToJson, as one "actiondata" object.
			if ((LayInfo.ActionResult.ResultData != null) && (LayInfo.ActionResult.ResultData.Count > 0))
			{
				string customResult = string.Empty;
				
				foreach(object key in LayInfo.ActionResult.ResultData.Keys)
				{
					if (key is string)
					{
						string keyName = key.ToString();
						object valueObj = LayInfo.ActionResult.ResultData[key];
						if (!string.IsNullOrEmpty(customResult))
							customResult += ", ";
						customResult += "\"" + keyName + "\": " + ValueToJson(valueObj);
					}
				}
				if (!string.IsNullOrEmpty(customResult))
				{
					result += ", \n";
					result += " \"actiondata\": { " + customResult + "} \r\n";
				}
			}
			
			if (LayInfo.Redirected)
			{
				result += ", \"redirect\": " + ValueToJson(LayInfo.RedirectUrl);
			}
			
			// The rendered JSON template text is wrapped in braces under "data".
			string jsonPage = GetJSONPageByTemplateToResponse();
			if (!string.IsNullOrEmpty(jsonPage))
			{
				result += ", \n";
				result += " \"data\": { " + jsonPage + " } \r\n";
			}
			
			result += "}\r\n";
			return result;
		}
		
		/// <summary>
		/// Replaces up to 100 {…} placeholders and keeps the text between them. For example,
		/// "Product {item.Name} added" with consts["msgconst.item"] having Name "Pen" gives
		/// "Product Pen added". An opening brace with no closing brace ends the scan, and the rest
		/// is kept as written: "a {b" stays "a {b".
		/// </summary>
		private string ReplaceMessageConsts(string msg, System.Collections.Hashtable consts)
		{
			string res = msg;
			
			if (res.IndexOf('{') >= 0)
			{
				string newMsg = string.Empty;
				
				int openPos = res.IndexOf('{');
				int nonIdxStart = -1;
				int loopCounter = 0;
				while ((openPos >= 0) && (loopCounter<100))
				{ 
					loopCounter++;
					int closeTags = res.IndexOf('}', openPos + 1);
				
					if (closeTags == -1)
					{
						// open close error
						break;
					}
					string idx = res.Substring(openPos + 1, closeTags - openPos - 1);
					
					string nonIdxTxt = res.Substring(nonIdxStart + 1, openPos - nonIdxStart - 1);
					newMsg += nonIdxTxt;
					
					string idxTxt = getMessageConstValue(idx, consts);
					newMsg += idxTxt;
				
					nonIdxStart = closeTags;
					openPos = res.IndexOf('{', closeTags + 1);
				}
				
				if (nonIdxStart < res.Length - 1)
				{
					string nonIdxTxt = res.Substring(nonIdxStart + 1);
					newMsg += nonIdxTxt;
				}
			
				res = newMsg;
			}
			
			return res;
		}
		
		/// <summary>
		/// "0" reads msgconst, then msgconst.0. A dotted name looks up msgconst plus the
		/// lower-cased part before the first dot and reads the rest from it, either through the
		/// item's GetValue or by reflection. A plain name reads msgconst plus the lower-cased name.
		/// Anything missing gives an empty string.
		/// </summary>
		private string getMessageConstValue(string ident, System.Collections.Hashtable consts)
		{
			string res = string.Empty;

			if (ident == "0")
			{
				object idxValue = consts["msgconst"];
				if (idxValue == null)
					idxValue = consts["msgconst.0"];
				
				if (idxValue != null)
					return idxValue.ToString();
				else
					return string.Empty;
			}
			else
			{
				if (ident.Contains("."))
				{
					int pos = ident.IndexOf('.');
	
					string objectName = ident.Substring(0, pos);
					string propNam = ident.Substring(pos + 1);
					object objValue = consts["msgconst." + objectName.ToLower()];
	
					if (objValue is IInShopItem)
					{
						IInShopItem inshItem = objValue as IInShopItem;
						object val = inshItem.GetValue(propNam);
						if (val == null)
							return string.Empty;
						else
							return val.ToString();
					}
					else
					{
						object ret = GetPropertyValue(objValue, propNam);
						if (ret != null)
							return ret.ToString();
						else
							return string.Empty;
					}
				}
				else
				{
					object idxValue = consts["msgconst." + ident.ToLower()];
					if (idxValue != null)
					{
						return idxValue.ToString();
					}
					else
						return string.Empty;
				}
			}
		}
		
		/// <summary>
		/// Walks a dotted path of public instance properties, ignoring case. For example,
		/// "Customer.Address.City" reads Customer, then Address, then City. A null target, a
		/// missing or write-only property, or a null step stops the walk and returns null.
		/// </summary>
		private static object GetPropertyValue(object target, string name)
		{
			char[] splitChar = { '.' };
			string[] splitProps = name.Split(splitChar, StringSplitOptions.RemoveEmptyEntries);
			string propName = string.Empty;
			
			object targetObject = target;
			object returnObject = null;
			for (int i = 0; i < splitProps.Length; i++)
			{
				propName = splitProps[i].Trim();
				if (targetObject != null)
				{
					PropertyInfo info = targetObject.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
					if ((info != null) && (info.CanRead))
						returnObject = info.GetValue(targetObject, null);
					else
						returnObject = null;
				}
				if (returnObject == null)
				{
					break;
				}
				targetObject = returnObject;
			}
			return returnObject;
		}
		
		/// <summary>
		/// Strings are escaped like the error text and quoted. int and short are written as
		/// integers, booleans in lower case, and double and float with the round-trip "R" format.
		/// An ArrayList becomes a JSON array with each element converted recursively. Any other
		/// type is written through ToString without quotes.
		/// </summary>
		private string ValueToJson(object value)
		{
			if (value == null)
				return "null";
			else
			{
				string valueStr = string.Empty;
				if (value is string)
				{
					valueStr = value.ToString();
					valueStr = valueStr.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r\n", "\\b").Replace("\t", "\\t");
					return ("\"" + valueStr + "\"");
				}
				else if ((value is int) || (value is short))
				{
					valueStr = Convert.ToInt32(value).ToString("G");
				}
				else if (value is bool)
				{
					valueStr = ((bool)value).ToString().ToLower();
				}
				else if ((value is double) || (value is float))
				{
					valueStr = Convert.ToDouble(value).ToString("R");
				}
				else if (value is ArrayList)
				{
					valueStr = "";
					foreach(object arVal in ((ArrayList)value))
					{
						if (!string.IsNullOrEmpty(valueStr))
							valueStr += ", ";
						
						valueStr += ValueToJson(arVal);
					}
					valueStr = "[" + valueStr +"]";
				}
                else if (value is Dictionary<string, string>)
                {
                    valueStr = "";
                    foreach (object arVal in ((Dictionary<string, string>)value).Keys)
                    {
                        if (!string.IsNullOrEmpty(valueStr))
                            valueStr += ", ";
                        valueStr += "{ " + ValueToJson(arVal) + ": " + ValueToJson(((Dictionary<string, string>)value)[arVal.ToString()]) + "}";
                    }
                    valueStr = "[" + valueStr + "]";
                }
                else
					valueStr = value.ToString();

				return valueStr;
			}
		}
		
		/// <summary>
		/// True for two fixed Czech phrases, or for any text containing "exception" in any case;
		/// used to replace raw exception text with a friendlier message.
		/// </summary>
		private bool isExceptionMessage(string msg)
		{
			if (!string.IsNullOrEmpty(msg))
			{
				if (msg.Contains("Byla vyvolána vyjímka"))
					return true;
				else if (msg.Contains("Byla vyvolána výjimka"))
					return true;
				else if (msg.ToLower().Contains("exception"))
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Variant driven by a page identifier. It loads the "layout" template without the
		/// directory lock and adds it directly to the page. Redirect status and reason are set
		/// before Response.Redirect.
		/// </summary>
		private void GetLayoutInfo(string pageidentifier)
		{
			LayInfo = this.ShopManager.GetLayoutInfo(pageidentifier, System.Web.HttpContext.Current.Request);
			if (LayInfo != null)
			{
				if (!LayInfo.Redirected)
				{
					string templPath = LayInfo.TemplatesPath["layout"].ToString();
					if (System.IO.File.Exists(Server.MapPath(templPath)))
					{
						string currentTemp = shopManager.CurrentTemplate;
						try
						{
							shopManager.CurrentTemplate = templPath;

							ITemplate t = this.Page.LoadTemplate(templPath);
							Control ctrl = new System.Web.UI.Control();
							t.InstantiateIn(ctrl);
							this.Controls.Add(ctrl);
						}
						finally
						{
							if (!string.IsNullOrEmpty(currentTemp))
								shopManager.CurrentTemplate = currentTemp;
						}
					}
				}
				else
				{
					if (!string.IsNullOrEmpty(LayInfo.RedirectStatus))
						Response.Status = LayInfo.RedirectStatus;
					if (!string.IsNullOrEmpty(LayInfo.RedirectReason))
						Response.AddHeader("x-inshop-redirectreason", LayInfo.RedirectReason);
					Response.Redirect(LayInfo.RedirectUrl);
					saveTimeDebug();
				}
			}
		}
		
		/// <summary>
		/// Follows only the first MasterPage, then its first HtmlForm, then that form's first
		/// ContentPlaceHolder, then a Panel with ID "contentpanel" in any case. If any step fails,
		/// the page itself is returned.
		/// </summary>
		private Control TryFindContentPanel()
		{
			Control page = this;
			foreach (Control control in this.Controls)
			{
				if (control is MasterPage)
				{
					foreach (Control control2 in control.Controls)
					{
						if (control2 is HtmlForm)
						{
							foreach (Control control3 in control2.Controls)
							{
								if (control3 is ContentPlaceHolder)
								{
									foreach (Control control4 in control3.Controls)
									{
										if (control4 is Panel)
										{
											if (string.Compare(control4.ID, "contentpanel", true) == 0)
											{
												page = control4;
												break;
											}
										}

									}
									break;
								}
							}
							break;
						}
					}
					break;
				}
			}
			return page;
		}

		/// <summary>
		/// The debug text sits inside an HTML comment. The price log is appended after the closing
		/// marker, so it renders as visible page text.
		/// </summary>
		private void IncludeDebugInfo(System.Web.UI.Control container)
		{
			string debugInfo = getDebugInfo();
			Literal log = new Literal();
			log.Text = "<!-- \r\n" + debugInfo + "\r\n -->";
			
			string priceCalcLog =  shopManager.LoadDataFromPageCache("PriceCalcLog") as string;
			if (priceCalcLog != null)
			{
				log.Text += "PriceLog: " + priceCalcLog;
			}
			container.Controls.Add(log);
		}

		/// <summary>
		/// Adds an empty literal when no price log is cached.
		/// </summary>
		private void IncludePriceLog(System.Web.UI.Control container)
		{
			Literal log = new Literal();
			
			string priceCalcLog =  shopManager.LoadDataFromPageCache("PriceCalcLog") as string;
			if (priceCalcLog != null)
			{
				log.Text += "PriceLog: " + priceCalcLog;
			}
			container.Controls.Add(log);
		}
		
		/// <summary>
		/// Reads the first row with key 'DB' and formats it as major.minor.sub, for example 5, 2
		/// and 17 as "5.2.17". No rows gives an empty string, and any exception returns its message
		/// in place of the version.
		/// </summary>
		private string getAppVersion()
		{
			try
			{
				using (System.Data.SqlClient.SqlDataReader reader = shopManager.DBEngine.ExecuteReader("getAppVersion", CommandType.Text, "Select * from App_Version where strKey = 'DB'"))
				{
					if (reader.HasRows)
					{
						reader.Read();
					
						int majorVer = (int)reader["intMajorVersion"];
						int minorVer = (int)reader["intMinorVersion"];
						int subVer = (int)reader["intSubVersion"];
					
						return string.Format("{0}.{1}.{2}", majorVer, minorVer, subVer);
					}
					else
						return string.Empty;
				}
			}
			catch (Exception scrEx)
			{
				return scrEx.Message;
			}
		}

		/// <summary>
		/// Collects the app version, the top 10 collection-tag and template-tag counters, up to 10
		/// long queries and the static time log. Any exception replaces the whole text with the
		/// exception's description.
		/// </summary>
		private string getDebugInfo()
		{
			string debugInfo = string.Empty;
			try
			{
				debugInfo += "App version: " + getAppVersion() + "\r\n\r\n";

				List<CollectionTagCounter> ctcounters = shopManager.GetTopCollectionTagCounters(10);
				if (ctcounters.Count > 0)
					debugInfo += ctcounters[0].GetHeader() + " \r\n";
				foreach (CollectionTagCounter item in ctcounters)
				{
					string log = item.ValuesToString() + " \r\n";
					debugInfo += log;
				}
				if (!string.IsNullOrEmpty(debugInfo))
					debugInfo += " \r\n\r\n";

				string log2 = string.Empty;
				
				List<TemplateTagCounter> ttcounters = shopManager.GetTopTemplateTagCounters(10);
				foreach (TemplateTagCounter item in ttcounters)
				{
					if (string.IsNullOrEmpty(log2))
						log2 = item.GetHeader() + "\r\n";

					string log = item.ValuesToString() + " \r\n";
					log2 += log;
				}
				debugInfo += log2;
				
				
				if (shopManager.DBEngine != null && shopManager.DBEngine.LongQueries.Count > 0)
				{
					string qryLog = "\r\nDlouhe dotazy: \r\n" + "__________________________\r\n";
					for (int i = 0; i < Math.Min(shopManager.DBEngine.LongQueries.Count, 10); i++)
					{
						qryLog += "QUERY " + (i+1).ToString() + " " + shopManager.DBEngine.LongQueries[i].Name + ": " + shopManager.DBEngine.LongQueries[i].Duration.TotalMilliseconds + " ms: " + shopManager.DBEngine.LongQueries[i].Cmd + " \r\n\r\n";
					}
					debugInfo += qryLog;
				}
				
				string timeLog = Quaretix.InShop.ShopManager.ShopManager.GetFullStaticTimeLog();
				if (!string.IsNullOrEmpty(timeLog))
				{
					debugInfo += "\r\n" + "STATIC TIME LOG: \r\n" + "__________________________\r\n";
					debugInfo += timeLog;
				}
				return debugInfo;
			}
			catch (Exception exc)
			{
				return exc.ToString();
			}
		}

		private void ShopBasePageLoad(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Can run several times per request, from the Unload event, GetLayoutInfo, LockTemplate
		/// and OnError; removing the handlers a second time is harmless. The nested finally blocks
		/// set shopManager to null even if TimeLogStop or Dispose throws.
		/// </summary>
		protected virtual void ShopBasePageUnload(object sender, System.EventArgs e)
		{
			this.Load -= new EventHandler(ShopBasePageLoad);
			this.Unload -= new EventHandler(ShopBasePageUnload);
			
			if (shopManager != null)
			{
				try 
				{
					shopManager.TimeLogStop("ShopManager");
				}
				finally
				{
					try 
					{
						shopManager.Dispose();
					}
					finally 
					{
						shopManager = null;
					}
					
				}
			}
			
			Quaretix.InShop.ShopManager.ShopManager.UnfinishedPages24HoursCounter.DecCounter(_unfinished24CounterToken);
			Quaretix.InShop.ShopManager.ShopManager.UnfinishedPages1HourCounter.DecCounter( _unfinished1CounterToken);
			Quaretix.InShop.ShopManager.ShopManager.UnfinishedPages10MinsCounter.DecCounter(_unfinished10CounterToken);

			// Elapsed time is measured from InitializeComponent. For example, 35 s raises both the
			// 10 s and the 30 s counters, 12 s raises only the 10 s ones, and 8 s raises none.
			System.TimeSpan processingTime = System.DateTime.Now - _requestStartTime;
			if (processingTime.TotalSeconds > 10)
			{
				Quaretix.InShop.ShopManager.ShopManager.Long10sPages10MinsCounter.IncCounter(_long10sPages10Token);
				Quaretix.InShop.ShopManager.ShopManager.Long10sPages1HourCounter.IncCounter(_long10sPages60Token);
				Quaretix.InShop.ShopManager.ShopManager.Long10sPages24HoursCounter.IncCounter(_long10sPages24Token);
			}
			
			if (processingTime.TotalSeconds > 30)
			{
				Quaretix.InShop.ShopManager.ShopManager.Long30sPages10MinsCounter.IncCounter(_long30sPages10Token);
				Quaretix.InShop.ShopManager.ShopManager.Long30sPages1HourCounter.IncCounter(_long30sPages60Token);
				Quaretix.InShop.ShopManager.ShopManager.Long30sPages24HoursCounter.IncCounter(_long30sPages24Token);
			}
		}
		
		/// <summary>
		/// Start time and counter tokens set by InitializeComponent and consumed by
		/// ShopBasePageUnload.
		/// </summary>
		private DateTime _requestStartTime;
		
		private TimeSpanCounterToken _unfinished24CounterToken;
		private TimeSpanCounterToken _unfinished1CounterToken;
		private TimeSpanCounterToken _unfinished10CounterToken;

		private TimeSpanCounterToken _long30sPages10Token;
		private TimeSpanCounterToken _long30sPages60Token;
		private TimeSpanCounterToken _long30sPages24Token;

		private TimeSpanCounterToken _long10sPages10Token;
		private TimeSpanCounterToken _long10sPages60Token;
		private TimeSpanCounterToken _long10sPages24Token;

		#region ICallback
		public string GetCallbackResult()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public void RaiseCallbackEvent(string eventArgument)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		#endregion

		/// <summary>
		/// Tries the directory monitor without waiting. On success it logs waits longer than 0.5 s
		/// and resets the counters; the monitor stays held until UnlockTemplate. Otherwise, a URL
		/// containing "503" waits up to 3 s, and 20 or more waiters fail at once. Anyone else
		/// registers as a waiter and waits up to 10 s. Each failure raises the manager's starting
		/// error, unloads and ends the response.
		/// </summary>
		private bool LockTemplate(string templatePath, out TemplateLock lockObject)
		{
			lockObject = getTemplateLock(templatePath);
			bool lockLock = System.Threading.Monitor.TryEnter(lockObject);

			try
			{ 
				if (lockLock)
				{
					if (lockObject.WaitingCounter > 0)
					{
						TimeSpan processDuration = System.DateTime.Now - lockObject.LockStart;
						if (processDuration.TotalSeconds > 0.5)
						{
							string templDir = System.IO.Path.GetDirectoryName(templatePath); 
							shopManager.LogToDB(string.Format("Template Lock was released, duration: {0}, dir: {1}", processDuration, templDir));
						}
					}
					lockObject.ResetWaitingCounter();
					return true;
				}
				else
				{
					if (System.Web.HttpContext.Current.Request.Url.ToString().Contains("503"))
					{
						lockLock = System.Threading.Monitor.TryEnter(lockObject, 3000);
						if (lockLock)
							return true;
						
						shopManager.ThrowStartingHttpError();
						ShopBasePageUnload(this, System.EventArgs.Empty); 
						System.Web.HttpContext.Current.Response.End();
						return false;
					}

					if (lockObject.WaitingCounter >= 20)
					{
						shopManager.ThrowStartingHttpError();
						ShopBasePageUnload(this, System.EventArgs.Empty); 
						System.Web.HttpContext.Current.Response.End();
						return false;
					}

					lockObject.IncWaitingCounter();

					lockLock = System.Threading.Monitor.TryEnter(lockObject, 10000);
					if (lockLock)
					{
						TimeSpan processDuration = System.DateTime.Now - lockObject.LockStart;
						if (processDuration.TotalSeconds > 0.5)
						{
							string templDir = System.IO.Path.GetDirectoryName(templatePath);
							shopManager.LogToDB(string.Format("Template Lock was released, duration: {0}, dir: {1}", processDuration, templDir));
						}
						lockObject.ResetWaitingCounter();
						
						return true;
					}
					else
					{
						shopManager.ThrowStartingHttpError();
						ShopBasePageUnload(this, System.EventArgs.Empty); 
						System.Web.HttpContext.Current.Response.End();
						return false;
					}
				}
			}
			catch (Exception exc)
			{
				// On an exception the monitor is released only if this call acquired it, and the
				// exception is rethrown.
				if (lockLock)
					System.Threading.Monitor.Exit(lockObject);
				
				throw;
			}
		}
		
		/// <summary>
		/// Must run on the thread that acquired the monitor in LockTemplate; GetLayoutInfo calls it
		/// from a finally right after loading the template.
		/// </summary>
		private void UnlockTemplate(TemplateLock lockObject)
		{
			System.Threading.Monitor.Exit(lockObject);
		}
	}
}
