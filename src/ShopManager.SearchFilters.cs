/*
 * Builds the search filters for product collections and applies them. Items from a search table
 * become a tree of bind-operator nodes with select-condition leaves, held in a LayoutFilters
 * object (usually SearchFilters) in two separate trees: Constraints and ParamsConstraints.
 * Ordering conditions are merged into that object by position. The Apply methods then walk those
 * trees recursively through SetViewFilter and graft them under a collection's filter roots. So
 * SetSearchFilters or SetAdHocFilters fills the tree first, and an Apply call copies it onto each
 * collection afterwards.
 */
using System;
using System.Collections;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DynSql;
using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.ShopManager
{
	public partial class ShopManager : IBaseShopManager, IDisposable
	{
		/// <summary>
		/// Picks the sort direction as "ASC" or "DESC" from the first available source, in this
		/// order: the first ordering condition of SearchFilters, then the first of AppliedFilters,
		/// then configuration. In both filter cases an OrderType of true means DESC, and a missing
		/// OrderType falls back to ASC.
		/// </summary>
		public String ActualOrderingType
		{
			get
			{
				// Only the first condition counts here, so the direction of secondary sort keys
				// never affects this result.
				if (SearchFilters != null && SearchFilters.HasOrdering)
				{
					if ((SearchFilters.Ordering[0] as OrderCondition).OrderType.HasValue)
						return (SearchFilters.Ordering[0] as OrderCondition).OrderType.Value ? "DESC" : "ASC";
					else
						return "ASC";
				}
				else
				{
					if (AppliedFilters != null && AppliedFilters.HasOrdering)
					{
						if ((AppliedFilters.Ordering[0] as OrderCondition).OrderType.HasValue)
							return (AppliedFilters.Ordering[0] as OrderCondition).OrderType.Value ? "DESC" : "ASC";
						else
							return "ASC";
					}
					else
					{
						// When neither filter set carries an ordering, the "Basic1" IsDescOrdering
						// value is the default.
						String ActualOrderingType = Convert.ToBoolean(GetConfigValue("Basic1", "IsDescOrdering")) ? "DESC" : "ASC";
						String BaseOrdering = (String)GetConfigValue("Basic1", "ImplicitOrdering");

						bool isDesc = ActualOrderingType == "DESC";
						String strProductListDisplayType = ActualProductListDisplayType;
						// The ordering settings for the current product list display type override
						// the default unless that type's Ordering is "inherited" (compared
						// case-insensitively). Its IsDescOrdering setting falls back to false when
						// absent.
						String strOrdering = (String)GetConfigValue(strProductListDisplayType, "Ordering");
						String strOrderingType = Convert.ToBoolean(GetConfigValue(strProductListDisplayType, "IsDescOrdering", typeof(Boolean), false)) ? "DESC" : "ASC";
						if (strOrdering.ToLower() != "inherited")
						{
							ActualOrderingType = strOrderingType;
						}
						// For these index orderings the configured direction is inverted. For
						// example, if the configuration resolves to ASC for "productsaleindex",
						// the property returns DESC.
						if (strOrdering.ToLower() == "productpopularityindex" || strOrdering.ToLower() == "productsaleindex"
												|| strOrdering.ToLower() == "productvisitsindex" || strOrdering.ToLower() == "productballotindex")
						{
							if (ActualOrderingType == "ASC")
								ActualOrderingType = "DESC";
							else
								ActualOrderingType = "ASC";
						}
					}
					return ActualOrderingType;
				}
			}
		}

		/// <summary>
		/// Passes a null ordering list, so the ordering already in SearchFilters is restored after
		/// the constraints are rebuilt.
		/// </summary>
		public void SetSearchFilters(InshopSearchTable searchTable)
		{
			SetAdHocFilters(SearchFilters, searchTable, null);
		}

		public void SetSearchFilters(InshopSearchTable searchTable, ArrayList orderingList)
		{
			SetAdHocFilters(SearchFilters, searchTable, orderingList);
		}

		/// <summary>
		/// Merges ordering into SearchFilters by position and leaves the constraint trees as they
		/// are.
		/// </summary>
		public void SetSearchFilters(ArrayList orderingList)
		{
			SetAdHocFilters(SearchFilters, orderingList);
		}

		/// <summary>
		/// Rebuilds the regular constraints from searchTable and appends the param constraints from
		/// paramSearchTable.
		/// </summary>
		public void SetSearchFilters(InshopSearchTable searchTable, InshopSearchTable paramSearchTable, ArrayList orderingList)
		{
			SetAdHocFilters(SearchFilters, searchTable, paramSearchTable, orderingList);
		}

		public Boolean IsParamSearch()
		{
			return (SearchFilters != null && SearchFilters.HasParamsConstraints);
		}

		/// <summary>
		/// With a null exceptProperty this is the same as IsParamSearch(). Otherwise it is true
		/// only if some PropertyID condition targets a different property.
		/// </summary>
		public Boolean IsParamSearch(Property exceptProperty)
		{
			return (SearchFilters != null && hasParamsConstraintsExcept(SearchFilters, exceptProperty));
		}

		/// <summary>
		/// Copied onto a collection by ApplyParamSearch whenever that collection has
		/// combined-property-key queries enabled.
		/// </summary>
		public String CombinedPropertyKey
		{
			get;
			set;
		}

		public Int32 CombinedPropertyCount
		{
			get;
			set;
		}

		/// <summary>
		/// Walks every top-level param node and its whole subtree, returning on the first match.
		/// Example: for property 12, leaves with PropertyID values "12" and "7" give true because
		/// of "7", while a lone "12" gives false. The parameter shadows the SearchFilters property.
		/// </summary>
		private Boolean hasParamsConstraintsExcept(LayoutFilters SearchFilters, Property property)
		{
			if (property == null)
				return SearchFilters.HasParamsConstraints;

			if (SearchFilters.ParamsConstraints != null && SearchFilters.ParamsConstraints.Nodes.Count > 0)
			{
				foreach (InshopTreeNode paramItem in SearchFilters.ParamsConstraints.Nodes)
				{
					if (hasPropertyExcept(paramItem, property))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Depth-first check: a node matches when it holds a PropertyID condition whose
		/// PossibleValues differ from the property's ID as a string. Otherwise its children are
		/// searched in order.
		/// </summary>
		private Boolean hasPropertyExcept(InshopTreeNode node, Property property)
		{
			if (node.Data is SelectCondition)
			{
				SelectCondition c = (node.Data as SelectCondition);
				if (c.Constraint == "PropertyID" && c.PossibleValues != property.IDProperty.ToString())
				{
					return true;
				}
			}
			if (node.Nodes != null)
			{
				foreach (InshopTreeNode childNode in node.Nodes)
				{
					if (hasPropertyExcept(childNode, property))
					{
						return true;
					}
				}
			}
			return false;
		}						
		
		
		public void ApplyParamSearch(BasicCollection collection)
		{
			ApplyParamSearch(SearchFilters, collection);
		}

		/// <summary>
		/// The param tree is grafted under the collection's ParamFilterRoot, and that root's Parent
		/// serves as the bind operator the top node attaches to.
		/// </summary>
		public void ApplyParamSearch(LayoutFilters searchFilters, BasicCollection collection)
		{
			if (searchFilters.HasParamsConstraints)
			{
				SetViewFilter(collection, collection.ViewFilter.ParamFilterRoot, collection.ViewFilter.ParamFilterRoot.Parent, searchFilters.ParamsConstraints.Root);

				// The key is set only when param constraints exist, so collections without them
				// keep whatever key they already had.
				if (collection.IsCombinedPropertyKeyQueryEnabled)
				{
					collection.CombinedPropertyKey = CombinedPropertyKey;
				}
			}
		}

		/// <summary>
		/// The SubQueryCollection variant writes into the dynamic SQL's ParamsFilterRoot and never
		/// sets CombinedPropertyKey.
		/// </summary>
		public void ApplyParamSearch(LayoutFilters searchFilters, SubQueryCollection collection)
		{
			if (searchFilters.HasParamsConstraints)
			{
				SetViewFilter(collection, collection.DynamicSql.ParamsFilterRoot, collection.DynamicSql.ParamsFilterRoot.Parent, searchFilters.ParamsConstraints.Root);
			}
		}

		/// <summary>
		/// Always reads SearchFilters and hands exceptProperty down to every SetViewFilterValue
		/// call in the walk.
		/// </summary>
		public void ApplyParamSearch(BasicCollection collection, Property exceptProperty)
		{
			if (SearchFilters.HasParamsConstraints)
			{
				SetViewFilter(collection, collection.ViewFilter.ParamFilterRoot, collection.ViewFilter.ParamFilterRoot.Parent, SearchFilters.ParamsConstraints.Root, exceptProperty);

				if (collection.IsCombinedPropertyKeyQueryEnabled)
				{
					collection.CombinedPropertyKey = CombinedPropertyKey;
				}
			}
		}

		private string getCombinedPropertyKey(InshopTreeNode inshopTreeNode)
		{
			return string.Empty;
		}

		/// <summary>
		/// Applies both the regular and the param constraints of SearchFilters, with no include or
		/// omit lists.
		/// </summary>
		public void ApplySearchFilters(BasicCollection collection)
		{
			ApplySearchFilters(collection, true, true, null, null);
		}

		public void ApplySearchFilters(BasicCollection collection, Boolean withConstraints, Boolean withParamConstraints, String[] onlyConstraints, String[] omitConstraints)
		{
			ApplyFilters(collection, SearchFilters, withConstraints, withParamConstraints, onlyConstraints, omitConstraints);
		}

		/// <summary>
		/// Regular constraints go under FilterRoot and are narrowed by onlyConstraints and
		/// omitConstraints. Param constraints go under ParamFilterRoot without those lists. Either
		/// part can be skipped with its flag.
		/// </summary>
		public void ApplyFilters(BasicCollection collection, LayoutFilters filters, Boolean withConstraints, Boolean withParamConstraints, String[] onlyConstraints, String[] omitConstraints)
		{
			if (filters.HasConstraints || filters.HasParamsConstraints)
			{
				if (withConstraints && filters.HasConstraints)
					SetViewFilter(collection, collection.ViewFilter.FilterRoot, collection.ViewFilter.FilterRoot.Parent, filters.Constraints.Root, onlyConstraints, omitConstraints);

				if (withParamConstraints && filters.HasParamsConstraints)
					SetViewFilter(collection, collection.ViewFilter.ParamFilterRoot, collection.ViewFilter.ParamFilterRoot.Parent, filters.ParamsConstraints.Root);
			}
		}

		/// <summary>
		/// Only the regular constraints are applied, here into the inner filter root. Param
		/// constraints are ignored even though they pass the outer check.
		/// </summary>
		public void ApplyInnerFilters(BasicCollection collection, LayoutFilters filters, Boolean withConstraints, String[] onlyConstraints, String[] omitConstraints)
		{
			if (filters.HasConstraints || filters.HasParamsConstraints)
			{
				if (withConstraints && filters.HasConstraints)
				{
					// Must run before InnerFilterRoot is read, because its Parent is passed on the
					// next line.
					collection.ViewFilter.EnsureInnerFilterRoot();
					SetViewFilter(collection, collection.ViewFilter.InnerFilterRoot, collection.ViewFilter.InnerFilterRoot.Parent, filters.Constraints.Root, onlyConstraints, omitConstraints);
				}
			}
		}

		/// <summary>
		/// Loads a condition-node tree from the business layer. A node is skipped when the
		/// container already holds one with the same ID, so each ID is added at most once. The
		/// node's own conditions become leaf children first, then child condition nodes are loaded
		/// recursively. The node is attached to rootNode only after it is filled.
		/// </summary>
		private void SetDbConstraints(SelectConditionNode selectParentCondNode, InshopTreeNode rootNode)
		{
			if (selectParentCondNode != null && rootNode.TreeContainer.FindNode(selectParentCondNode.IDSelectConditionNode.ToString()) == null)
			{
				InshopTreeNode selectConditionNode = new InshopTreeNode(selectParentCondNode, selectParentCondNode.IDSelectConditionNode.ToString());
				SelectConditionForParentCollection selectCondColl = new SelectConditionForParentCollection(businessCore, "SelectConditionForParentCollection", selectParentCondNode);
				for (Int32 i = 0; i < selectCondColl.Count; i++)
				{
					InshopTreeNode selectCondNode = new InshopTreeNode(selectCondColl[i]);
					selectConditionNode.Nodes.Add(selectCondNode);
				}
				SelectConditionNodeForParentCollection selectCondNodeColl = new SelectConditionNodeForParentCollection(businessCore, "SelectConditionNodeForParentCollection", selectParentCondNode);
				for (Int32 i = 0; i < selectCondNodeColl.Count; i++)
				{
					SetDbConstraints(selectCondNodeColl[i], selectConditionNode);
				}
				rootNode.Nodes.Add(selectConditionNode);
			}
		}

		/// <summary>
		/// Appends each ordering condition not already in the list, using ArrayList.Contains
		/// equality. A null collection leaves the list unchanged.
		/// </summary>
		private void SetDbOrdering(OrderConditionForFilterCollection orderCondColl, ArrayList list)
		{
			if (orderCondColl != null)
			{
				for (Int32 i = 0; i < orderCondColl.Count; i++)
				{
					if (!list.Contains(orderCondColl[i]))
						list.Add(orderCondColl[i]);
				}
			}
		}

		/// <summary>
		/// The current ordering is saved first because both branches below reset the filter. Only a
		/// null orderingList restores it here; with a null searchTable and a non-null orderingList,
		/// the ordering stays as Clear left it.
		/// </summary>
		public void SetAdHocFilters(LayoutFilters layoutFilter, InshopSearchTable searchTable, InshopSearchTable paramSearchTable, ArrayList orderingList)
		{
			ArrayList ol = layoutFilter.Ordering;
			layoutFilter.SearchTable = searchTable;
			layoutFilter.ParamSearchTable = paramSearchTable;
			if (searchTable != null)
				SetAdHocFilters(layoutFilter, searchTable, orderingList);
			else
			{
				layoutFilter.Clear();
			}
			if (orderingList == null)
				layoutFilter.Ordering = ol;

			// Param items are appended after the regular constraints have been rebuilt, under the
			// ParamsConstraints root.
			InshopTreeNode rootNode = layoutFilter.ParamsConstraints.Root;
			if (paramSearchTable != null)
			{
				foreach (InshopSearchTableItem item in paramSearchTable)
				{
					SetAdHocConstraints(item, rootNode);
				}
			}
		}

		/// <summary>
		/// Clears the filter, rebuilds Constraints from each item, then sets the ordering to
		/// orderingList or restores the saved one.
		/// </summary>
		private void SetAdHocFilters(LayoutFilters layoutFilter, InshopSearchTable searchTable, ArrayList orderingList)
		{
			InshopTreeNode rootNode = layoutFilter.Constraints.Root;
			ArrayList ol = layoutFilter.Ordering;
			layoutFilter.SearchTable = searchTable;
			layoutFilter.Clear();

			if (searchTable != null)
				foreach (InshopSearchTableItem item in searchTable)
					SetAdHocConstraints(item, rootNode);

			if (orderingList != null) layoutFilter.Ordering = orderingList; else layoutFilter.Ordering = ol;
		}

		/// <summary>
		/// Clears only the child nodes of Constraints, so Ordering and ParamsConstraints are kept.
		/// </summary>
		public void SetAdHocFilters(LayoutFilters layoutFilter, InshopSearchTable searchTable)
		{
			InshopTreeNode rootNode = layoutFilter.Constraints.Root;
			layoutFilter.SearchTable = searchTable;
			layoutFilter.Constraints.Nodes.Clear();

			if (searchTable != null)
			{
				foreach (InshopSearchTableItem item in searchTable)
					SetAdHocConstraints(item, rootNode);
			}
		}

		/// <summary>
		/// Merges by position. Extra incoming conditions are appended as the same objects. At an
		/// existing position, the constraint is overwritten only by a non-empty, different value,
		/// and the direction only by a present, different value. Example: existing [Price ASC] with
		/// incoming [("", DESC), (Name, none)] becomes [Price DESC, Name none].
		/// </summary>
		private void SetAdHocFilters(LayoutFilters layoutFilter, ArrayList orderingList)
		{
			if (orderingList == null || orderingList.Count == 0) return;

			for (Int32 count = 0; count < orderingList.Count; count++)
			{
				if (layoutFilter.Ordering.Count - 1 < count)
				{
					layoutFilter.Ordering.Add(orderingList[count]);
				}
				else
				{
					if ((orderingList[count] as OrderCondition).Constraint != String.Empty && (layoutFilter.Ordering[count] as OrderCondition).Constraint != (orderingList[count] as OrderCondition).Constraint)
					{
						(layoutFilter.Ordering[count] as OrderCondition).Constraint = (orderingList[count] as OrderCondition).Constraint;
					}
					if ((orderingList[count] as OrderCondition).OrderType.HasValue && (!(layoutFilter.Ordering[count] as OrderCondition).OrderType.HasValue
						|| !((layoutFilter.Ordering[count] as OrderCondition).OrderType.Value == (orderingList[count] as OrderCondition).OrderType.Value)))
					{
						(layoutFilter.Ordering[count] as OrderCondition).OrderType = (orderingList[count] as OrderCondition).OrderType;
					}
				}
			}
		}

		/// <summary>
		/// Each ';'-separated name becomes a condition whose position is its index. For example,
		/// "Price;Name" gives Price at 0 and Name at 1.
		/// </summary>
		public void SetOrderingConstraint(String constraint)
		{
			OrderCondition oc;
			ArrayList orderList = new ArrayList();

			String[] constraints = constraint.Split(';');
			for (Int32 i = 0; i < constraints.Length; i++)
			{
				oc = new OrderCondition(constraints[i], i);
				orderList.Add(oc);
			}
			SetAppliedFilters(orderList);
		}

		/// <summary>
		/// With notoverride, an already applied, non-empty constraint at the same position wins
		/// unless it equals the new one ignoring case. Example: applied [Name] with input
		/// "price;stock" gives [Name, stock].
		/// </summary>
		public void SetOrderingConstraint(String constraint, Boolean notoverride)
		{
			OrderCondition oc;
			ArrayList orderList = new ArrayList();

			String[] constraints = constraint.Split(';');
			for (Int32 i = 0; i < constraints.Length; i++)
			{
				String orderAppliedConstraint = AppliedFilters.Ordering.Count > i ? (AppliedFilters.Ordering[i] as OrderCondition).Constraint : String.Empty;
				if (!notoverride || (orderAppliedConstraint == String.Empty
					|| orderAppliedConstraint.Equals(constraints[i], StringComparison.OrdinalIgnoreCase)))
					oc = new OrderCondition(constraints[i], i);
				else
					oc = new OrderCondition(orderAppliedConstraint, i);
				orderList.Add(oc);
			}
			SetAppliedFilters(orderList);
		}

		/// <summary>
		/// Each part must be a Boolean string such as "true;false", or Convert.ToBoolean throws.
		/// The constraints are left empty so only directions are set.
		/// </summary>
		public void SetOrderingType(String orderingType)
		{
			OrderCondition oc;
			ArrayList orderList = new ArrayList();

			String[] orderingTypes = orderingType.Split(';');
			for (Int32 i = 0; i < orderingTypes.Length; i++)
			{
				oc = new OrderCondition(String.Empty, i);
				oc.OrderType = Convert.ToBoolean(orderingTypes[i]);
				orderList.Add(oc);
			}
			SetAppliedFilters(orderList);
		}

		/// <summary>
		/// With notoverride, a direction is set only where AppliedFilters has no condition at that
		/// index or that condition has no direction. Otherwise the new condition keeps its
		/// OrderType as constructed.
		/// </summary>
		public void SetOrderingType(String orderingType, Boolean notoverride)
		{
			OrderCondition oc;
			ArrayList orderList = new ArrayList();

			String[] orderingTypes = orderingType.Split(';');
			for (Int32 i = 0; i < orderingTypes.Length; i++)
			{
				oc = new OrderCondition(String.Empty, i);
				if (!notoverride || (AppliedFilters.Ordering.Count <= i || !(AppliedFilters.Ordering[i] as OrderCondition).OrderType.HasValue))
					oc.OrderType = (Boolean)ConvertToSystemType(orderingTypes[i], typeof(Boolean));
				orderList.Add(oc);
			}
			SetAppliedFilters(orderList);
		}

		/// <summary>
		/// The loop follows the number of constraint parts, and extra direction parts are ignored.
		/// If orderingType has fewer parts and a direction must be set at a missing index, indexing
		/// orderingTypes throws.
		/// </summary>
		public void SetOrderingConstraintAndType(String constraint, String orderingType, Boolean notoverride)
		{
			OrderCondition oc;
			ArrayList orderList = new ArrayList();

			String[] constraints = constraint.Split(';');
			String[] orderingTypes = orderingType.Split(';');
			for (Int32 i = 0; i < constraints.Length; i++)
			{
				String orderAppliedConstraint = AppliedFilters.Ordering.Count > i ? (AppliedFilters.Ordering[i] as OrderCondition).Constraint : String.Empty;
				if (!notoverride || (orderAppliedConstraint == String.Empty
					|| orderAppliedConstraint.Equals(constraints[i], StringComparison.OrdinalIgnoreCase)))
					oc = new OrderCondition(constraints[i], i);
				else
					oc = new OrderCondition(orderAppliedConstraint, i);
				if (!notoverride || (AppliedFilters.Ordering.Count <= i || !(AppliedFilters.Ordering[i] as OrderCondition).OrderType.HasValue))
					oc.OrderType = Convert.ToBoolean(orderingTypes[i]);
				orderList.Add(oc);
			}
			SetAppliedFilters(orderList);
		}

		/// <summary>
		/// If the first phrase is not a bind-operator name, the phrases are wrapped in a NONE node.
		/// Each operator phrase opens a node that becomes the parent of everything after it, so
		/// operators nest rather than sit side by side. Example: ["shoe","OR","boot"] gives
		/// NONE{shoe, OR{boot}}.
		/// </summary>
		private void SetAdHocConstraintsOld(ArrayList arrSearchConstraints, ArrayList arrSearchPhrase, Int32 intSearchOperator, InshopTreeNode rootNode)
		{
			InshopTreeNode parentNode = null;

			if (!Enum.IsDefined(typeof(EnumBindOperator), arrSearchPhrase[0]))
			{
				parentNode = new InshopTreeNode(new SelectConditionNode(EnumBindOperator.NONE));
				rootNode.Nodes.Add(parentNode);
			}
			else
			{
				parentNode = rootNode;
			}

			for (Int32 i = 0; i < arrSearchPhrase.Count; i++)
			{
				if (Enum.IsDefined(typeof(EnumBindOperator), arrSearchPhrase[i]))
				{
					InshopTreeNode node = new InshopTreeNode(new SelectConditionNode((EnumBindOperator)Enum.
						Parse(typeof(EnumBindOperator), arrSearchPhrase[i].ToString().ToUpper())));
					parentNode.Nodes.Add(node);
					parentNode = node;
				}
				else
				{
					parentNode.Nodes.Add(SetAdHocLeaves(arrSearchConstraints, arrSearchPhrase[i].ToString(), intSearchOperator));
				}
			}
		}

		public static void SetAdHocConstraints(InshopSearchTableItem item, InshopTreeNode rootNode)
		{
			SetAdHocConstraintsToNode(item, rootNode);
		}

		/// <summary>
		/// An operator item becomes one bind-operator node under rootNode, and its sub-items are
		/// built recursively beneath it. A plain item turns its phrase list into a chain of nested
		/// bind nodes with leaf conditions.
		/// </summary>
		private static void SetAdHocConstraintsToNode(InshopSearchTableItem item, InshopTreeNode rootNode)
		{
			InshopTreeNode parentNode = rootNode;
			int intSearchOperator = item.Operator;
			ArrayList arrSearchPhrase = item.Phrases;

			if (item is InshopSearchTableOperator)
			{
				InshopSearchTableOperator oper = item as InshopSearchTableOperator;
				EnumBindOperator bindOper = (EnumBindOperator)Enum.Parse(typeof(EnumBindOperator), oper.BindOperator, true);

				SelectConditionNode selCondNode = new SelectConditionNode(bindOper);
				InshopTreeNode node = new InshopTreeNode(selCondNode);
				rootNode.Nodes.Add(node);
				foreach (InshopSearchTableItem opItem in oper.Items)
				{
					SetAdHocConstraintsToNode(opItem, node);
				}

			}
			else
			{
				if (arrSearchPhrase.Count > 0)
				{
					// The type checks come first because Enum.IsDefined throws when given a value
					// of another enum type or an array. When the list does not start with a
					// bind-operator name, "AND" is inserted at the front, so ["red"] becomes
					// AND{red}.
					if (arrSearchPhrase[0] is EnumSearchOperator || arrSearchPhrase[0] is Int32[] || !Enum.IsDefined(typeof(EnumBindOperator), arrSearchPhrase[0]))
						arrSearchPhrase.Insert(0, "AND");
				}

				for (Int32 i = 0; i < arrSearchPhrase.Count; i++)
				{
					// A search-operator entry changes the operator used for every later leaf of
					// this item and adds no node itself.
					if (arrSearchPhrase[i] is EnumSearchOperator)
					{
						intSearchOperator = (int)arrSearchPhrase[i];
					}
					else
					{
						Object phrase = arrSearchPhrase[i];
						String phraseAsString = null;
						// Integer arrays are joined with commas, so {1,2,3} becomes the phrase
						// "1,2,3".
						if (phrase is Int32[])
							phraseAsString = String.Join(",", (Int32[])phrase);
						else
							phraseAsString = phrase.ToString();

						// Enum.IsDefined matches names case-sensitively, so a lowercase "or"
						// becomes a leaf value, even though Parse below ignores case.
						if (Enum.IsDefined(typeof(EnumBindOperator), phraseAsString))
						{
							EnumBindOperator op = (EnumBindOperator)Enum.Parse(typeof(EnumBindOperator), phraseAsString, true);
							SelectConditionNode n = new SelectConditionNode(op);
							InshopTreeNode node = new InshopTreeNode(n);
							parentNode.Nodes.Add(node);
							parentNode = node;

						}
						else
						{
							InshopTreeNode lastNode = SetAdHocLeaves(item.Constraints, phraseAsString, intSearchOperator);
							if (parentNode != null)
								parentNode.Nodes.Add(lastNode);
							else
								rootNode.Nodes.Add(lastNode);
						}
					}

				}
			}
		}

		/// <summary>
		/// Several constraint columns, or the union operator, produce a group node with one
		/// condition per column, all sharing the same phrase. The group is OR for
		/// PropertyValueUnionHasOneOf and AND otherwise. Example: columns [Name, Description] with
		/// phrase "red" give AND{Name:red, Description:red}.
		/// </summary>
		private static InshopTreeNode SetAdHocLeaves(ArrayList arrSearchConstraints, String strSearchItem, Int32 intSearchOperator)
		{
			InshopTreeNode lastNode = null;
			if (arrSearchConstraints.Count > 1 || intSearchOperator == (int)EnumSearchOperator.PropertyValueUnionHasOneOf)
			{
				if (intSearchOperator == (int)EnumSearchOperator.PropertyValueUnionHasOneOf)
				{
					lastNode = new InshopTreeNode(new SelectConditionNode(EnumBindOperator.OR));
					for (Int32 i = 0; i < arrSearchConstraints.Count; i++)
					{
						SelectCondition sc = new SelectCondition(arrSearchConstraints[i].ToString(), strSearchItem, intSearchOperator, false);
						InshopTreeNode l = new InshopTreeNode(sc);
						lastNode.Nodes.Add(l);
					}
				}
				else
				{
					lastNode = new InshopTreeNode(new SelectConditionNode(EnumBindOperator.AND));
					for (Int32 i = 0; i < arrSearchConstraints.Count; i++)
					{
						SelectCondition sc = new SelectCondition(arrSearchConstraints[i].ToString(), strSearchItem, intSearchOperator, false);
						InshopTreeNode l = new InshopTreeNode(sc);
						lastNode.Nodes.Add(l);
					}
				}
			}
			else
			{
				// A single column gives a lone leaf. An empty column list throws here unless the
				// union operator was chosen, which yields an empty OR node instead.
				lastNode = new InshopTreeNode(new SelectCondition(arrSearchConstraints[0].ToString(), strSearchItem, intSearchOperator));
			}
			return lastNode;
		}

		private void SetViewFilter(BasicCollection coll, FilterRoot filterRoot, FilterBindOperator parentBind, InshopTreeNode parentNode)
		{
			SetViewFilter(coll, filterRoot, parentBind, parentNode, null, null);
		}

		private void SetViewFilter(SubQueryCollection coll, FilterRoot filterRoot, FilterBindOperator parentBind, InshopTreeNode parentNode)
		{
			SetViewFilter(coll, filterRoot, parentBind, parentNode, null, null);
		}

		/// <summary>
		/// Pre-order walk. The node is handed to SetViewFilterValue first, and the bind operator it
		/// returns becomes the parent for every child, so siblings share one parent bind. A null
		/// node ends that branch.
		/// </summary>
		private void SetViewFilter(BasicCollection coll, FilterRoot filterRoot, FilterBindOperator parentBind, InshopTreeNode parentNode, String[] onlyConstraints, String[] omitConstraints)
		{
			if (parentNode != null)
			{
				parentBind = SetViewFilterValue(coll, filterRoot, parentBind, parentNode, null, onlyConstraints, omitConstraints);

				if (parentNode.Nodes.Count > 0)
				{
					for (Int32 i = 0; i < parentNode.Nodes.Count; i++)
					{
						SetViewFilter(coll, filterRoot, parentBind, parentNode.Nodes[i], onlyConstraints, omitConstraints);
					}
				}
			}
		}

		/// <summary>
		/// Same walk as the BasicCollection version, for a SubQueryCollection target.
		/// </summary>
		private void SetViewFilter(SubQueryCollection coll, FilterRoot filterRoot, FilterBindOperator parentBind, InshopTreeNode parentNode, String[] onlyConstraints, String[] omitConstraints)
		{
			if (parentNode != null)
			{
				parentBind = SetViewFilterValue(coll, filterRoot, parentBind, parentNode, null, onlyConstraints, omitConstraints);

				if (parentNode.Nodes.Count > 0)
				{
					for (Int32 i = 0; i < parentNode.Nodes.Count; i++)
					{
						SetViewFilter(coll, filterRoot, parentBind, parentNode.Nodes[i], onlyConstraints, omitConstraints);
					}
				}
			}
		}

		/// <summary>
		/// Same walk, carrying exceptProperty to each node instead of include or omit lists.
		/// </summary>
		private void SetViewFilter(BasicCollection coll, FilterRoot filterRoot, FilterBindOperator parentBind, InshopTreeNode parentNode, Property exceptProperty)
		{
			if (parentNode != null)
			{
				parentBind = SetViewFilterValue(coll, filterRoot, parentBind, parentNode, exceptProperty, null, null);

				if (parentNode.Nodes.Count > 0)
				{
					for (Int32 i = 0; i < parentNode.Nodes.Count; i++)
						SetViewFilter(coll, filterRoot, parentBind, parentNode.Nodes[i], exceptProperty);
				}
			}
		}

		/// <summary>
		/// Walk without a filter root, using the three-argument SetViewFilterValue for each node.
		/// </summary>
		private void SetViewFilter(BasicCollection coll, FilterBindOperator parentBind, InshopTreeNode parentNode)
		{
			if (parentNode != null)
			{
				parentBind = SetViewFilterValue(coll, parentBind, parentNode);

				if (parentNode.Nodes.Count > 0)
				{
					for (Int32 i = 0; i < parentNode.Nodes.Count; i++)
						SetViewFilter(coll, parentBind, parentNode.Nodes[i]);
				}
			}
		}

		/// <summary>
		/// Forwards with no exceptProperty and no include or omit lists.
		/// </summary>
		private FilterBindOperator SetViewFilterValue(BasicCollection collection, FilterRoot filterRoot, FilterBindOperator parentBind, InshopTreeNode parentNode)
		{
			return SetViewFilterValue(collection, filterRoot, parentBind, parentNode, null, null, null);
		}
	}
}
