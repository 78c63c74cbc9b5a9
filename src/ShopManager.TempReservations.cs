using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.TempProductReservations;
using Quaretix.InShop.DataExchange;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Misc.Configuration;
using Quaretix.InShop.Misc.Exceptions;
using Quaretix.InShop.Modules;
using Quaretix.InShop.ShopManager.TempProductReservations;

namespace Quaretix.InShop.ShopManager {
	public partial class ShopManager : IDisposable, IBaseShopManager {
		#region Temp product reservation

		private static async Task loadProductsTempReservationsTableAsync(DBEngine dbEngine)
		{
			// Rows with no datValidTo count as valid for 7 days after datCreatedOn. The ORDER BY
			// keeps each product's rows together, and the loop below depends on that because it
			// changes the target list only when the product ID changes.
			string cmd = "Select intIDReservation, intIDProduct, intIDCartItem, datCreatedOn, datValidTo, numAmount, bitRemoveFromCartOnExpire\r\n"
				+ "FROM dbo.TempProductReservation \r\n"
				+ "WHERE GetDate() < IsNull(datValidTo, DateAdd(day, 7, datCreatedOn))\r\n"
				+ "ORDER BY intIDProduct";
			ProductReservationList productReservations = null;
            // If no valid row is loaded, long.MaxValue is what gets passed to the cleanup
            // procedure.
            long minIDReservation = long.MaxValue;

			using (SqlDataReader reader = await dbEngine.ExecuteReaderAsync(CommandType.Text, cmd)) {

				while (await reader.ReadAsync()) {
                    long idReservation = await reader.GetFieldValueAsync<long>(0);
                    if (idReservation < minIDReservation)
                        minIDReservation = idReservation;
					int idProduct = await reader.GetFieldValueAsync<int>(1);

					if (productReservations == null || idProduct != productReservations.IDProduct) {
						// store last loaded ID
						if (productReservations != null) {
							// The product whose rows are complete is recorded only when the next
							// product starts, so the last product in the result is never stored
							// here.
							_ProductsTempReservationsTable.LastLoadedIDProduct = productReservations.IDProduct;
						}

						// get new cached collection for given product
						productReservations = _ProductsTempReservationsTable.GetOrAdd(idProduct, new ProductReservationList(idProduct));
					}

					int idCartItem = await reader.GetFieldValueAsync<int>(2);
					DateTime createdOn = await reader.GetFieldValueAsync<DateTime>(3);
					DateTime validTo = await reader.IsDBNullAsync(4) ? createdOn.AddDays(7) : await reader.GetFieldValueAsync<DateTime>(4);
					double amount = await reader.GetFieldValueAsync<double>(5);
					bool removeFromCart = await reader.GetFieldValueAsync<bool>(6);

					ProductReservation reservation = new ProductReservation(
						idReservation, idProduct, idCartItem, createdOn, validTo, 
						amount, removeFromCart);
					if (productReservations.Add(reservation))
						Task.Delay(validTo > DateTime.Now ? validTo - DateTime.Now : TimeSpan.Zero).ContinueWith(act => removeExpiredReservationAsync(reservation, dbEngine.ConnectionString));
				}

				// mark as loaded
				_ProductsTempReservationsTable.Loaded = true;
			}


			// remove old cart items
			cmd = "sp_remove_Old_TempProductReservations";
			// Cleanup failure is only logged as a warning, and startup continues with the cached
			// reservations.
			try {
				await dbEngine.ExecuteNonQueryAsync(System.Data.CommandType.StoredProcedure, cmd, new SqlParameter("@intFirstIDReservation", minIDReservation));
			} catch (Exception ex) {
				await LogErrorAsync(dbEngine, ex, Misc.Logging.LogLevel.Warning, "TempProductReservations", "RemoveOldReservations");
			}
		}

		/// <summary>
		/// Removes product reservations in correspondence with given cartItems to free amount in stock.
		/// Also removes reservations and cartItems in DB if removeFromDB is true. 
		/// Use false for anonymous user or if wants to contine order process etc.
		/// </summary>
		/// <param name="cartItems"></param>
		/// <param name="removeFromDB"></param>
		public void RemoveTempProductReservations(List<ICartItem> cartItems, bool removeFromDB) {
			if (!TempProductReservationsEnabled)
				return;

			// Only each cart item's own product is released here, in cache and, on request, in the
			// database.
			foreach (ICartItem cartItem in cartItems) {
				removeTempProductReservation(cartItem.Product.IDProduct, cartItem.IDCartItem, removeFromDB);
			}
		}

		/// <summary>
		/// Reserve product amount in stock, which is valid for defaultValidity.
		/// </summary>
		/// <param name="cartItem"></param>
		public void AddTempProductReservation(ICartItem cartItem) {
#pragma warning disable
			bool removeFromCart = false;
			AddTempProductReservation(cartItem, DefTempProductReservationValidity, removeFromCart);
#pragma warning restore
		}

		/// <summary>
		/// Reserve product amount in stock, which is valid for given validity.
		/// </summary>
		/// <param name="cartItem"></param>
		/// <param name="validity"></param>
		/// <param name="removeFromCart"></param>
		public void AddTempProductReservation(ICartItem cartItem, TimeSpan validity, bool removeFromCart) {
			if (!TempProductReservationsEnabled)
				return;

			addTempProductReservation(cartItem.Product.IDProduct, cartItem.IDCartItem, cartItem.Count, validity, removeFromCart);
		}

		/// <summary>
		/// Reserve product amount in stock, which is valid for defaultValidity.
		/// </summary>
		/// <param name="cartItem"></param>
		/// <param name="transaction"></param>
		public void PrepareAddTempProductReservation(ICartItem cartItem, IProductReservationTransaction transaction) {
			// The per account and product setting decides validity and expiry removal. Without a
			// setting, the default validity is used and the cart item is kept.
			SelectedProduct selectedProduct = new SelectedProduct(BusinessCore, cartItem.Product);
			TempProductReservationsSetting setting = BusinessCore.TempProductReservationsSettings.GetSetting(BusinessCore.UserSession.UserAccount, selectedProduct);
			TimeSpan validity;
			bool removeFromCart = false;
			if (setting != null) {
				validity = setting.GetReservationValidity();
				removeFromCart = setting.RemoveFromCartOnExpire;
			} else {
				validity = DefTempProductReservationValidity;
			}

			PrepareAddTempProductReservation(cartItem, validity, removeFromCart, transaction);
		}

		/// <summary>
		/// Reserve product amount in stock, which is valid for given validity.
		/// </summary>
		/// <param name="cartItem"></param>
		/// <param name="validity"></param>
		/// <param name="removeFromCart"></param>
		/// <param name="transaction"></param>
		public void PrepareAddTempProductReservation(ICartItem cartItem, TimeSpan validity, bool removeFromCart, IProductReservationTransaction transaction) {
			if (!TempProductReservationsEnabled)
				return;

			// reserve product
			prepareAddTempProductReservation(cartItem, cartItem.Product, cartItem.Count, validity, removeFromCart, transaction);

			// Every component reservation uses this cart item's ID, kept in the list of the
			// component's own product.
			if (cartItem.HasComponents)
			{
				// reserve all components
				IComponentCollection comps = cartItem.GetSelectedComponents();
				for (int i = 0; i < comps.Count; i++)
				{
					var comp = comps[i];
					if (comp.Product != null) {
						// A component is reserved as item count times component count. Example: 3
						// items with 2 pieces each reserve 6. Components without a Product are
						// skipped.
						prepareAddTempProductReservation(cartItem, comp.Product, cartItem.Count * comp.Count, validity, removeFromCart, transaction);
					}
				}
			}
		}

		/// <summary>
		/// Prepare update of product reservation which corresponds to the given cart item and set the new amount with validity TempProductReservationsCartItemValidity.
		/// </summary>
		/// <param name="cartItem"></param>
		/// <param name="transaction"></param>
		public void PrepareUpdateTempProductReservation(ICartItem cartItem, IProductReservationTransaction transaction) {
			if (!TempProductReservationsEnabled)
				return;

			// update product reservation
			prepareUpdateTempProductReservation(cartItem, cartItem.Product, cartItem.Count, transaction);

			if (cartItem.HasComponents)
			{
				// reserve all components
				IComponentCollection comps = cartItem.GetSelectedComponents();
				for (int i = 0; i < comps.Count; i++)
				{
					var comp = comps[i];
					if (comp.Product != null) {
						prepareUpdateTempProductReservation(cartItem, comp.Product, cartItem.Count * comp.Count, transaction);
					}
				}
			}
		}

		/// <summary>
		/// Prepare removal of product reservations in correspondence with given cartItems.
		/// </summary>
		/// <param name="cartItems"></param>
		/// <param name="removeFromDB"></param>
		/// <param name="transaction"></param>
		public void PrepareRemoveTempProductReservations(List<ICartItem> cartItems, bool removeFromDB, IProductReservationTransaction transaction) {
			if (!TempProductReservationsEnabled)
				return;

			foreach (ICartItem cartItem in cartItems) {
				prepareRemoveTempProductReservation(cartItem.Product.IDProduct, cartItem, removeFromDB, transaction);
			}
		}

		/// <summary>
		/// Prepare removal of product reservation in correspondence with given cartItem.
		/// </summary>
		/// <param name="cartItem"></param>
		/// <param name="removeFromDB"></param>
		/// <param name="transaction"></param>
		public void PrepareRemoveTempProductReservation(ICartItem cartItem, bool removeFromDB, IProductReservationTransaction transaction) {
			if (!TempProductReservationsEnabled)
				return;

			prepareRemoveTempProductReservation(cartItem.Product.IDProduct, cartItem, removeFromDB, transaction);
		}

		/// <summary>
		/// Asynchronously remove product reservations in correspondence with given cartItem ID to free amount in stock.
		/// </summary>
		/// <param name="dbEngine"></param>
		/// <param name="IDProduct"></param>
		/// <param name="IDCartItem"></param>
		/// <param name="removeFromDB"></param>
		internal static async Task RemoveTempProductReservationAsync(DBEngine dbEngine, int IDProduct, int IDCartItem, bool removeFromDB) {
			ProductReservationList reservations;
			if (_ProductsTempReservationsTable.TryGetValue(IDProduct, out reservations)) {
				ProductReservation removedItem;
				if (reservations.TryRemove(IDCartItem, out removedItem)) {
					removedItem.UpdateAmount(0);
					removedItem.Cancelled = true;

					// This deletes the whole cart item row with bitForceDelete. It also runs for
					// explicit removals when the reservation carried this flag.
					if (removedItem.RemoveFromCartOnExpire) {
						await removeCartItemFromDBAsync(dbEngine, IDCartItem);
					}
				}
			}

			// The database row is removed even when no in-memory reservation was found.
			if (removeFromDB) {
				await removeTempProductReservationFromDBAsync(dbEngine, IDProduct, IDCartItem);
			}
		}

		private void addTempProductReservation(int IDProduct, int IDCartItem, double amount, TimeSpan validity, bool removeFromCart)
		{
			// Negative cart item IDs are rejected. Zero is accepted.
			if(IDCartItem < 0) throw new ArgumentNullException("IDCartItem");
			ProductReservationList reservations = _ProductsTempReservationsTable.GetOrAdd(IDProduct, new ProductReservationList(IDProduct));
			if (reservations != null) {
				// create new product reservation
				ProductReservation newReservation = new ProductReservation(
					reservations,
					IDProduct, IDCartItem, amount, validity, removeFromCart);

				// Expiry is scheduled only when Add accepted the reservation, but the database
				// write below happens in either case.
				if (reservations.Add(newReservation)) {
					// schedule to remove when reservation ends
					// only the connection string is passed, the removal uses its own dbEngine
					string connectionString = this.dbEngine.ConnectionString;
					// The delay callback runs after the request has finished, so it gets only the
					// connection string and opens its own DBEngine. Task.Delay throws for a
					// negative validity or one longer than int.MaxValue milliseconds.
					Task.Delay(validity).ContinueWith(act => removeExpiredReservationAsync(newReservation, connectionString));
				}

				// udate reservation in the database
				addTempReservationToDB(newReservation);
			}
		}

		private void prepareAddTempProductReservation(ICartItem cartItem, Product product, double amount, TimeSpan validity,
			bool removeFromCart, IProductReservationTransaction transaction) 
		{
			if (transaction == null)
				throw new ArgumentNullException("transaction");

			// The base is stock in store, reduced by ReservedAmount when the product subtracts
			// reserved amounts.
			double currentAmountInStore = product.AmountInStore;
			if (product.SubtractReservedFromAmountInStore)
				currentAmountInStore -= product.ReservedAmount;

			int idProduct = product.IDProduct;

			ProductReservationList reservations = _ProductsTempReservationsTable.GetOrAdd(idProduct, new ProductReservationList(idProduct));
			if (reservations != null) {
				// create new product reservation
				ProductReservation newReservation = new ProductReservation(
					null,
					idProduct, cartItem.IDCartItem, amount, validity, removeFromCart);
				// An AmountInStore of int.MinValue marks unlimited stock, and the free amount
				// check is skipped.
				bool unlimitedAmount = product.AmountInStore == int.MinValue;
				double freeAmount = 0;
				// Computing the free amount and adding the pending entry under one lock lets a
				// concurrent reservation of the same product see this claim. Example: stock 10,
				// AmountSum 4, PendingAmountSum 3 gives free 3, so a request for 3 passes and a
				// request for 4 throws.
				lock (reservations) {
					freeAmount = currentAmountInStore - reservations.AmountSum - reservations.PendingAmountSum;
					// add it to pending reservations in order other threads for reservation of same product can get correct list of product's reservations (so that prevent conflicts of reservation)
					if (unlimitedAmount || freeAmount >= amount)
						reservations.AddPending(newReservation);
				}

				if (unlimitedAmount || freeAmount >= amount) {
					// prepare action for performing lateron
					ProductReservationAction action = new ProductReservationAction() {
						ActionType = EnumActionType.ADD,
						CartItem = cartItem,
						ProductReservations = reservations,
						Reservation = newReservation,
						NewAmount = amount,
						UpdateDB = true,
						CurrentAmountInStore = currentAmountInStore
					};

					// Nothing is committed here. The reservation stays pending until the
					// transaction performs the queued action.
					transaction.Add(action);
				} else {
					// product has not enough free amount
					throw new ENotEnoughFreeAmount();
				}
			}
		}

		private void prepareUpdateTempProductReservation(ICartItem cartItem, Product product, double amount, IProductReservationTransaction transaction) {
			if (transaction == null) {
				throw new ArgumentNullException("transaction");
			}

			int idProduct = product.IDProduct;
			ProductReservationList reservations = _ProductsTempReservationsTable.GetOrAdd(idProduct, new ProductReservationList(idProduct));
			if (reservations != null) {
				double freeAmount = 0;
				double currentAmountInStore = product.AmountInStore;
				if (product.SubtractReservedFromAmountInStore) {
					currentAmountInStore -= product.ReservedAmount;
				}

				ProductReservationAction action;
				ProductReservation oldReservation = null;
				ProductReservation pendingReservation = null;
				bool unlimitedAmount = product.AmountInStore == int.MinValue;

				// get reservations already made
				if (reservations.TryGetValue(cartItem.IDCartItem, out oldReservation) && oldReservation != null) {
					lock (reservations) {
						freeAmount = currentAmountInStore - reservations.AmountSum - reservations.PendingAmountSum;
						double diffAmount = amount - oldReservation.Amount;
						if (unlimitedAmount || freeAmount >= diffAmount) {
							// add pending reservation with amount corresponding to amount difference in order 
							// other threads for reservation of same product can get correct list of product's reservations so that prevent conflicts of reservation
							pendingReservation = new ProductReservation(
								null,
								idProduct, cartItem.IDCartItem, diffAmount, new TimeSpan(0, 0, 3), false);
							reservations.AddPending(pendingReservation);
						} else {
							// product has not enough free amount
							throw new ENotEnoughFreeAmount();
						}
					}

					action = new ProductReservationAction() {
						ActionType = EnumActionType.UPDATE,
						CartItem = cartItem,
						ProductReservations = reservations,
						Reservation = oldReservation,
						NewAmount  = amount,
						UpdateDB = true,
						PendingReservation = pendingReservation
					};
				} else {
					// no reservation yet - create a new one
					Account account = BusinessCore.UserSession.UserAccount;
					SelectedProduct selectedProduct = new SelectedProduct(BusinessCore, product);
					TempProductReservationsSetting setting = BusinessCore.TempProductReservationsSettings.GetSetting(account, selectedProduct);
					bool removeFromCart = false;
					TimeSpan validity = DefTempProductReservationValidity;
					if (setting != null) {
						validity = setting.GetReservationValidity();
						removeFromCart = setting.RemoveFromCartOnExpire;
					}

					ProductReservation newReservation = new ProductReservation(
						null,
						idProduct, cartItem.IDCartItem, amount, validity, removeFromCart);
					lock (reservations) {
						freeAmount = currentAmountInStore - reservations.AmountSum - reservations.PendingAmountSum;
						if (unlimitedAmount || freeAmount >= amount) {
							reservations.AddPending(newReservation);
						} else {
							// product has not enough free amount
							throw new ENotEnoughFreeAmount();
						}
					}

					action = new ProductReservationAction() {
						ActionType = EnumActionType.ADD,
						CartItem = cartItem,
						ProductReservations = reservations,
						Reservation = newReservation,
						NewAmount = amount,
						UpdateDB = true
					};
				}
				transaction.Add(action);
			}
		}

		/// <summary>
		/// A database failure is only logged, while the in-memory reservation and its expiry timer
		/// remain.
		/// </summary>
		private void addTempReservationToDB(ProductReservation newReservation) {
			// update reservation in the database
			try {
				dbEngine.ExecuteNonQuery(CommandType.StoredProcedure, "sp_create_TempProductReservation",
					new SqlParameter("@intIDProduct", newReservation.IDProduct),
					new SqlParameter("@intIDCartItem", newReservation.IDCartItem),
					new SqlParameter("@datValidTo", newReservation.ValidTo),
					new SqlParameter("@numAmount", newReservation.Amount),
					new SqlParameter("@bitRemoveFromCartOnExpire", newReservation.RemoveFromCartOnExpire));
			} catch (Exception error) {
				this.LogError(error, Misc.Logging.LogLevel.Error, "TempProductReservations", "AddTempReservationToDB");
			}
		}

		/// <summary>
		/// A reservation removed explicitly is already Cancelled, so the timer does nothing for it.
		/// removeFromDB is false here, and the expired row is excluded on the next load by the
		/// validity filter in the query.
		/// </summary>
		private static async Task removeExpiredReservationAsync(ProductReservation reservation, string connectionString) {
			if (!reservation.Cancelled) {
				using (DBEngine dbEngine = new DBEngine(connectionString)) {
					await RemoveTempProductReservationAsync(dbEngine, reservation.IDProduct, reservation.IDCartItem, false);
				}
			}
		}

		private void removeTempProductReservation(int IDProduct, int IDCartItem, bool removeFromDB) {
			ProductReservationList reservations;
			if (_ProductsTempReservationsTable.TryGetValue(IDProduct, out reservations)) {
				ProductReservation removedItem;
				if (reservations.TryRemove(IDCartItem, out removedItem)) {
					removedItem.Cancelled = true;
					removedItem.UpdateAmount(0);
				}
			}

			if (removeFromDB)
				removeTempProductReservationFromDB(IDProduct, IDCartItem);
		}

		private void prepareRemoveTempProductReservation(int IDProduct, ICartItem cartItem, bool removeFromDB, IProductReservationTransaction transaction)
		{
			ProductReservationList reservations;
			if (_ProductsTempReservationsTable.TryGetValue(IDProduct, out reservations)) {
				ProductReservation removedItem = null;
				// Only a live, not yet cancelled reservation is queued for removal. A missing one
				// gives no action and no error.
				if (reservations.TryGetValue(cartItem.IDCartItem, out removedItem) && removedItem != null && removedItem.Cancelled == false) {

					ProductReservationAction action = new ProductReservationAction() {
						ActionType = EnumActionType.REMOVE,
						CartItem = cartItem,
						ProductReservations = reservations,
						Reservation = removedItem,
						UpdateDB = removeFromDB
					};
					transaction.Add(action);
				}
			}
		}

		private void removeTempProductReservationFromDB(int IDProduct, int IDCartItem) {
			try {
				dbEngine.ExecuteNonQuery(CommandType.StoredProcedure, "sp_remove_TempProductReservation",
					new SqlParameter("@intIDProduct", IDProduct),
					new SqlParameter("@intIDCartItem", IDCartItem));
			} catch (Exception error) {
				LogError(error, Misc.Logging.LogLevel.Error, "TempProductReservations", "removeTempProductReservationFromDB");
			}
		}

		private static async Task removeCartItemFromDBAsync(DBEngine dbEngine, int IDCartItem) {
			try {
				await dbEngine.ExecuteNonQueryAsync(CommandType.StoredProcedure, "sp_delete_CART_CartItem",
					new SqlParameter("@intIDCartItem", IDCartItem),
					new SqlParameter("@bitForceDelete", true));
			} catch (Exception error) {
				await LogErrorAsync(dbEngine, error, Misc.Logging.LogLevel.Error, "TempProductReservations", "removeTempProductReservationFromDB");
			}
		}

		private static async Task removeTempProductReservationFromDBAsync(DBEngine dbEngine, int IDProduct, int IDCartItem) {
			try {
				dbEngine.ExecuteNonQuery(CommandType.StoredProcedure, "sp_remove_TempProductReservation",
					new SqlParameter("@intIDProduct", IDProduct),
					new SqlParameter("@intIDCartItem", IDCartItem));
			} catch (Exception error) {
				await LogErrorAsync(dbEngine, error, Misc.Logging.LogLevel.Error, "TempProductReservations", "removeTempProductReservationFromDB");
			}
		}

		#endregion

		#region Validity things
        
		/// <summary>
		/// Method checks all entries according to the pattern specified in configuration section Shop.InputValidation.
		/// </summary>
		/// <param name="strConfig">Configuration section name like Newsletter.RegisterForm.OnConfirm</param>
		/// <param name="parameters">Parameter table to check agains</param>
		/// <returns>Error if data are invalid</returns>
		public Error CheckEntriesValidity(string strConfig, string regType, InShopModuleParametersTable parameters) {
			return CheckEntriesValidity(strConfig, regType, parameters, false);
		}

		/// <summary>
		/// Method checks all entries according to the pattern specified in configuration section Shop.InputValidation.
		/// </summary>
		/// <param name="strConfig">Configuration section name like Newsletter.RegisterForm.OnConfirm</param>
		/// <param name="parameters">Parameter table to check agains</param>
		/// <param name="onlyExisting"></param>
		/// <returns>Error if data are invalid</returns>
		public Error CheckEntriesValidity(string strConfig, string regType, InShopModuleParametersTable parameters, bool onlyExisting) {
			return CheckEntriesValidity(strConfig, regType, parameters, onlyExisting, null, null);
		}

		/// <summary>
		/// Method checks all entries according to the pattern specified in configuration section Shop.InputValidation.
		/// </summary>
		/// <param name="strConfig">Configuration section name like Newsletter.RegisterForm.OnConfirm</param>
		/// <param name="parameters">Parameter table to check agains</param>
		/// <param name="onlyExisting"></param>
		/// <returns>Error if data are invalid</returns>
		public Error CheckEntriesValidity(string strConfig, string regType, InShopModuleParametersTable parameters, bool onlyExisting, string[] onlyPrefixes, string[] omitPrefixes) {
			Error result = null;
			// check if there is indicator
			if (strConfig != null && strConfig != string.Empty) {
				Tag registerTag = null;
				try {
					// A missing configuration section means no rules apply, and the result is
					// null.
					registerTag = (Tag)GetConfig(strConfig);
				} catch(Quaretix.InShop.Misc.Exceptions.EdbItmNotExists) {}

				if (registerTag != null) {
					
					// check obliged
					if (regType == string.Empty)
						result = this.CheckObligedEntries(registerTag, parameters, onlyExisting, onlyPrefixes, omitPrefixes);
					else
						result = this.CheckObligedEntries(registerTag, regType, parameters, onlyExisting, onlyPrefixes, omitPrefixes);	
				    
					// Pattern checks run only after all obliged entries are present.
					if (result == null) {
						// check data valitidy
						bool checkValidity = false;
						// The checkvalidity tag enables pattern checks. Otherwise the session
						// value "validatezip" can enable them.
						TagProperties checkTag = registerTag.GetTagProperty("checkvalidity", true);
						if (checkTag != null && (bool)checkTag.GetTagPropertyValue()) {
							checkValidity = true;
						} else {
							object o1 = this.LoadDataFromSession("validatezip");
							if (o1 != null) checkValidity = StaticFunctions.ConvertToBool(o1, false);
						}

						if (checkValidity) {
							// check entries validity
							result = CheckValidity(parameters, onlyExisting, onlyPrefixes);
						}
					}
				}
			}

			return result;
		}

		public Error CheckEntriesEmailValidity(string strConfig, string regType, InShopModuleParametersTable parameters, bool onlyExisting, string[] onlyPrefixes) {
			Error result = null;

			// check if there is indicator
			if (strConfig != null && strConfig != string.Empty) {
				Tag registerTag = null;
				try {
					registerTag = (Tag)this.GetConfig(strConfig);
				} catch (Quaretix.InShop.Misc.Exceptions.EdbItmNotExists) { }

				if (registerTag != null) {
					string emailFieldName = null;
					// check obliged
					if (regType == string.Empty)
						result = this.CheckObligedEmailEntries(registerTag, parameters, onlyExisting, onlyPrefixes, true, out emailFieldName);
					else
						result = this.CheckObligedEmailEntries(registerTag, regType, parameters, onlyExisting, onlyPrefixes, true, out emailFieldName);

					if (result == null) {
						// check data valitidy
						TagProperties checkTag = registerTag.GetTagProperty("checkvalidity", true);
						// Only the email field found by the obliged check is validated, and the
						// session fallback is not consulted here.
						if (checkTag != null && (bool)checkTag.GetTagPropertyValue()) {
							// check entries validity
							result = this.CheckFieldValidity(parameters, emailFieldName);
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Method checks all entries according to the pattern specified in configuration section Shop.InputValidation.
		/// </summary>
		/// <param name="parameters">Parameter table to check agains</param>
		/// <returns>Error if data are invalid</returns>
		public Error CheckValidity(InShopModuleParametersTable parameters) {
			return CheckValidity(parameters, false, null);
		}

		/// <summary>
		/// Method checks all entries according to the pattern specified in configuration section Shop.InputValidation.
		/// </summary>
		/// <param name="parameters">Parameter table to check agains</param>
		/// <param name="onlyExisting"></param>
		/// <returns>Error if data are invalid</returns>
		public Error CheckValidity(InShopModuleParametersTable parameters, bool onlyExisting, string[] onlyPrefixes) { 	
			Error error = null;
			Hashtable validityCheck = configManager.ReadValues("Shop.InputValidation");

			if(validityCheck != null){
				foreach(DictionaryEntry par in (Hashtable)parameters){
					foreach(DictionaryEntry check in validityCheck){
						string strParName = par.Key.ToString();
						if (onlyPrefixes != null) {
							string prefix = this.getPrefix(strParName);
							if (!this.ArrayContains(onlyPrefixes, prefix)) {
								continue;
							}
						}

						// Patterns match by case-insensitive key suffix with no dot required. A
						// pattern key "ZipCode" applies to "DeliveryAddress.ZipCode" and also to
						// "SubjectZipCode". One parameter can be checked against several patterns,
						// and its key is added once per failure.
						if(par.Key.ToString().ToLower().EndsWith(check.Key.ToString().ToLower())){
							bool exists = false;
							// A "<key>_dependant" parameter limits checking. The form "Name&A&B"
							// checks the entry only when parameter Name equals A or B,
							// case-insensitively, and is skipped when Name is absent.
							string strDependant = par.Key.ToString() + "_dependant";
							if (parameters.IsDefined(strDependant, string.Empty)) {
								string str = ((Hashtable)parameters)[strDependant].ToString();
								int iIndex = str.IndexOf("&");
								if (iIndex < 0) {
									exists = parameters.IsDefined(str, string.Empty);
								} else {
									string[] strs = str.Split('&');
									if (parameters.IsDefined(strs[0], string.Empty)) {
										for (int iInd = 1; iInd < strs.Length; iInd ++) {
											if (string.Compare(strs[iInd], ((Hashtable)parameters)[strs[0]].ToString(), true) != 0) exists = false; else {
												exists = true;
												break;
											}
										}
									} else exists = false;
								}
							} else {
								if ((string)par.Value != string.Empty && par.Value != null) exists = true;
							}
							// The value is trimmed, and Regex.IsMatch succeeds on a match anywhere
							// in it, so patterns must anchor with ^ and $ to constrain the whole
							// value.
							if (exists && par.Value != null && !Regex.IsMatch(par.Value.ToString().Trim(), check.Value.ToString())){
									if (error == null) error = new Error();
									if (error.UserArray == null) error.UserArray = new ArrayList();
									// UserArray collects every failing key, but LastException
									// keeps only the most recent error type. A later zip failure
									// therefore replaces ENotValidEntry.
									error.LastException = new ENotValidEntry();
									error.UserArray.Add(par.Key.ToString());
							}
						}
					}
				}

				// input validity for zipcodes
				Country defCountry;
				// With no target country, the whole zip check is skipped.
				Country country = defCountry = BusinessCore.PriceModule.TargetCountry;
				if (country != null) {
					// DeliveryAddress -> Subject.DeliveryAddress -> InvoiceAddress -> Subject.InvoiceAddress -> Subject.ContactAddress
					string zipValue = (string)parameters.GetValue("DeliveryAddress.ZipCode", typeof(string), string.Empty);
					string zipKey = "DeliveryAddress.ZipCode";
					country = getCountry(parameters, "DeliveryAddress", defCountry);

					if (string.IsNullOrEmpty(zipValue) && parameters.IsDefinedEx("Subject.DeliveryAddress.ZipCode", string.Empty)) {
						zipValue = (string)parameters.GetValue("Subject.DeliveryAddress.ZipCode", typeof(string), string.Empty);
						zipKey = "Subject.DeliveryAddress.ZipCode";
						country = getCountry(parameters, "Subject.DeliveryAddress", defCountry);
					}

					bool showInvoiceAddress = false;
					if (IsAnonymousUser) // anonymous user
						showInvoiceAddress = GetConfigValue("ShowData", "PrimaryAddressForUnregistered", typeof(string), string.Empty).ToString().ToLower() == "invoiceaddress";

					// For anonymous users configured with PrimaryAddressForUnregistered =
					// "invoiceaddress", a non-empty invoice zip overrides the delivery zip. When
					// Subject.InvoiceAddress.ZipCode is defined but empty, the contact address is
					// not tried.
					if (string.IsNullOrEmpty(zipValue) || showInvoiceAddress) {
						string addressZipValue = (string)parameters.GetValue("InvoiceAddress.ZipCode", typeof(string), string.Empty);
						if (!string.IsNullOrEmpty(addressZipValue)) {
							zipValue = addressZipValue;
							zipKey = "InvoiceAddress.ZipCode";
							country = getCountry(parameters, "InvoiceAddress", defCountry);
						} else if (parameters.IsDefined("Subject.InvoiceAddress.ZipCode", string.Empty)) {
							addressZipValue = (string)parameters.GetValue("Subject.InvoiceAddress.ZipCode", typeof(string), string.Empty);
							if (!string.IsNullOrEmpty(addressZipValue)) {
								zipValue = addressZipValue;
								zipKey = "Subject.InvoiceAddress.ZipCode";
								country = getCountry(parameters, "Subject.InvoiceAddress", defCountry);
							}
						} else if (parameters.IsDefined("Subject.ContactAddress.ZipCode", string.Empty)) {
							addressZipValue = (string)parameters.GetValue("Subject.ContactAddress.ZipCode", typeof(string), string.Empty);
							if (!string.IsNullOrEmpty(addressZipValue)) {
								zipKey = "Subject.ContactAddress.ZipCode";
								zipValue = addressZipValue;
								country = getCountry(parameters, "Subject.ContactAddress", defCountry);
							}
						}
					}

					// The country pattern is looked up under "ZipCode_Country_" plus the country's
					// TextCode. The country comes from the same address as the chosen zip.
					if (validityCheck.ContainsKey("ZipCode_Country_" + country.TextCode)) {
						string pattern = validityCheck["ZipCode_Country_" + country.TextCode].ToString();
						// The zip value is matched untrimmed. A missing pattern or an empty zip
						// produces no error.
						if (!string.IsNullOrEmpty(pattern) && !string.IsNullOrEmpty(zipValue) && !Regex.IsMatch(zipValue, pattern)) {
							if (error == null) error = new Error();
							if (error.UserArray == null) error.UserArray = new ArrayList();
							error.LastException = new ENotValidZipForCountry();
							error.UserArray.Add(zipKey);
						}
					}
				}
			}

			return error;
		}

		/// <summary>
		/// Method checks entries according to the pattern specified in the configuration. It checks only entry name that is in the method parameters.
		/// </summary>
		/// <param name="parameters">Parameter table</param>
		/// <param name="fieldName">Parameter name</param>
		/// <returns>Error if data are invalid</returns>
		public Error CheckFieldValidity(InShopModuleParametersTable parameters, string fieldName) {
			Error result = null;
			
			// A null or empty field name means nothing is checked.
			if (string.IsNullOrEmpty(fieldName))
				return result;

			string fieldValue = (string)parameters.GetValue(fieldName, typeof(string), string.Empty);

			return CheckFieldValidity(fieldName, fieldValue);
		}

		///<summary>
		/// Method checks entries according to the pattern specified in the configuration. It checks only entry name that is in the method parameters.
		///</summary>
		///<param name="fieldName">Parameter name</param>
		///<param name="fieldValue">Parameter value</param>
		///<returns>Error if data are invalid</returns>
		public Error CheckFieldValidity(string fieldName, string fieldValue) {
			Error result = null;

			Hashtable validityCheck = configManager.ReadValues("Shop.InputValidation");
			if (validityCheck != null) {
				string checkedFieldName = fieldName.ToLower();

				foreach (DictionaryEntry check in validityCheck) {
					string entryName = check.Key.ToString().ToLower();
					// Matches the exact name or a dotted suffix: "Customer.Email" matches entry
					// "email", "CustomerEmail" does not.
					if (entryName == checkedFieldName || checkedFieldName.EndsWith("." + entryName)) {
						string entryPattern = check.Value.ToString();

						if (!string.IsNullOrEmpty(entryPattern)) {
							// The value is not trimmed. A null fieldValue makes Regex.IsMatch
							// throw ArgumentNullException.
							bool isMatch = Regex.IsMatch(fieldValue, entryPattern);

							if (!isMatch) {
								if (result == null) result = new Error();
								if (result.UserArray == null) result.UserArray = new ArrayList();
								result.LastException = new ENotValidEntry();
								result.UserArray.Add(fieldName);
							}
						}
					}
				}
			}

			return result;
		}

		private Country getCountry(InShopModuleParametersTable parameters, string addressPrefix, Country defCountry) {
			string countryValidationAddress = addressPrefix;
			// An address can point its country lookup elsewhere through
			// ".CountryValidationAddress". Example: prefix "InvoiceAddress" with no redirect reads
			// "InvoiceAddress.country".
			if (parameters.IsDefined(addressPrefix + ".CountryValidationAddress", string.Empty))
				countryValidationAddress = (string)parameters.GetValue(addressPrefix + ".CountryValidationAddress", typeof(string), string.Empty);

			if (!countryValidationAddress.EndsWith(".")) countryValidationAddress += ".";
			string countryName = (string)parameters.GetValue(countryValidationAddress + "country", typeof(string), string.Empty);
			if (!string.IsNullOrEmpty(countryName)) {
				Country country = FindCountryByName(countryName);
				if (country != null)
					return country;
			}

			// An empty, unknown or disabled country falls back to the target country.
			return defCountry;
		}

		/// <summary>
		/// Method for find country by given name
		/// </summary>
		/// <param name="StrName">Name of country </param>
		/// <returns>Country</returns>
		private Country FindCountryByName(string StrName) {
			// pokust to byl prazdny, priradim cz
			if (string.IsNullOrEmpty(StrName))
				StrName = "CZ";

			// Only enabled countries are searched. The first one whose TextCode or Name matches,
			// ignoring case, wins, and null is returned when none matches.
			CountryCollection Countries = infrastructure.BusinessCore.GetEnabledCountries();
			Country C = null;

			for (int i = 0; i < Countries.Count; i++) {
				Country candidate = Countries[i];
				if ((candidate.TextCode != null && candidate.TextCode.Equals(StrName, System.StringComparison.InvariantCultureIgnoreCase)) || (candidate.Name != null && candidate.Name.Equals(StrName, System.StringComparison.InvariantCultureIgnoreCase))) {
					C = candidate;
					break;
				}
			}

			return C;
		}
		#endregion
	}
}
