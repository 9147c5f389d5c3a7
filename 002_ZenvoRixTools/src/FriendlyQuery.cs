/*
 * Translates a SQL-like text such as SELECT [Title],[Due] FROM Tasks WHERE ([Status] = 'Open' OR
 * [Due] < TODAY) ORDER BY [Due] DESC into SharePoint CAML and runs it against a list. The
 * constructor does all the work in one pass. AnalyseQuery tokenizes the text with GetToken and
 * drives a state machine that fills the view, order, group and expression lists. It then turns the
 * expression list into postfix with GetSuffixExpr, resolves the list, and maps each field's
 * display title to its internal name and type. GetQueryXml and GetViewFieldsXml render cached CAML
 * strings, which GetQuery copies into a fresh SPQuery together with folder, row limit and scope.
 * Syntax and lookup errors surface as an Exception from the constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;

namespace ZenvoRix.Tools
{
	public class FriendlyQuery
	{
		/// <summary>
		/// Defaults to int.MaxValue, so unless a caller lowers it, GetQuery asks for up to that
		/// many rows.
		/// </summary>
		private uint _rowLimit = 2147483647u;

		/// <summary>
		/// The constructor overwrites this Default with ItemsInFolder, so Default only applies if a
		/// caller assigns it, and then GetQuery leaves ViewAttributes unset.
		/// </summary>
		private FriendlyQuery.QueryScope _scope = FriendlyQuery.QueryScope.Default;

		/// <summary>
		/// Fields named after SELECT, in written order; stays empty for SELECT *, which makes
		/// GetViewFieldsXml return null.
		/// </summary>
		private List<FieldToken> _viewFields;

		private List<OrderFieldToken> _orderFields;

		private List<FieldToken> _groupFields;

		/// <summary>
		/// During parsing this holds the WHERE clause in written order: ExprTokens for comparisons
		/// plus raw LeftParen, RightParen, And and Or tokens. After GetSuffixExpr it holds the same
		/// comparisons and And/Or tokens in postfix order, with the parentheses removed.
		/// </summary>
		private List<QueryToken> _exprFields;

		/// <summary>
		/// Maps each list field's display title to the field. ConvertField looks names up here, so
		/// lookup is by title and case-sensitive, and when two fields share a title only the first
		/// one enumerated is kept.
		/// </summary>
		private Dictionary<string, SPField> _convertTable;

		/// <summary>
		/// The clause the parser is currently reading; it decides how AnalyseQuery interprets each
		/// token.
		/// </summary>
		private FriendlyQuery.AnalyseStatus _status;

		private string _queryString;

		private SPWeb _queryWeb;

		/// <summary>
		/// List title taken from the token after FROM, either a bracketed name or a bare word.
		/// </summary>
		private string _queryList;

		/// <summary>
		/// Token types accepted as the right operand of a comparison.
		/// </summary>
		private List<QueryTokenType> _optNumberTypes;

		/// <summary>
		/// Comparison operators that may follow a field in WHERE; IS is handled on its own because
		/// it leads to NULL or NOT NULL.
		/// </summary>
		private List<QueryTokenType> _optTypes;

		private SPList _querySPList;

		private SPFolder _queryFolder;

		private string _queryXml;

		private string _viewFieldsStr;

		public SPList QueryList
		{
			// Set only by CheckList during construction.
			get
			{
				return this._querySPList;
			}
		}

		/// <summary>
		/// When set, GetQuery restricts the query to this folder; null leaves SPQuery.Folder
		/// untouched.
		/// </summary>
		public SPFolder QueryFolder
		{
			get
			{
				return this._queryFolder;
			}
			set
			{
				this._queryFolder = value;
			}
		}

		public uint RowLimit
		{
			get
			{
				return this._rowLimit;
			}
			set
			{
				this._rowLimit = value;
			}
		}

		public FriendlyQuery.QueryScope Scope
		{
			get
			{
				return this._scope;
			}
			set
			{
				this._scope = value;
			}
		}

		public string QueryXml
		{
			// Computed once in the constructor; changing RowLimit, Scope or QueryFolder later
			// affects only GetQuery's other settings, not this XML.
			get
			{
				return this._queryXml;
			}
		}

		public string ViewFields
		{
			// Null when the query used SELECT *.
			get
			{
				return this._viewFieldsStr;
			}
		}

		public FriendlyQuery(SPWeb queryWeb, string queryString)
		{
			this._queryWeb = queryWeb;
			this._queryString = queryString;
			this._scope = FriendlyQuery.QueryScope.ItemsInFolder;
			this._viewFields = new List<FieldToken>();
			this._orderFields = new List<OrderFieldToken>();
			this._groupFields = new List<FieldToken>();
			this._exprFields = new List<QueryToken>();
			this._optNumberTypes = new List<QueryTokenType>();
			this._optNumberTypes.Add(QueryTokenType.Number);
			this._optNumberTypes.Add(QueryTokenType.String);
			this._optNumberTypes.Add(QueryTokenType.Me);
			this._optNumberTypes.Add(QueryTokenType.Now);
			this._optNumberTypes.Add(QueryTokenType.Today);
			this._optTypes = new List<QueryTokenType>();
			this._optTypes.Add(QueryTokenType.Contains);
			this._optTypes.Add(QueryTokenType.BeginsWith);
			this._optTypes.Add(QueryTokenType.Eq);
			this._optTypes.Add(QueryTokenType.Neq);
			this._optTypes.Add(QueryTokenType.Lt);
			this._optTypes.Add(QueryTokenType.Leq);
			this._optTypes.Add(QueryTokenType.Gt);
			this._optTypes.Add(QueryTokenType.Geq);
			// AnalyseQuery must run first: it fills the token lists and resolves InertalName and
			// FieldType, which both XML builders read.
			this.AnalyseQuery();
			this._queryXml = this.GetQueryXml();
			this._viewFieldsStr = this.GetViewFieldsXml();
		}

		/// <summary>
		/// Builds a new SPQuery on each call from the cached XML and the current Folder, RowLimit
		/// and Scope, so those properties can be changed between calls.
		/// </summary>
		public SPQuery GetQuery()
		{
			SPQuery query = new SPQuery();
			query.Query = this._queryXml;
			query.ViewFields = this._viewFieldsStr;
			if (this._queryFolder != null)
			{
				query.Folder = this._queryFolder;
			}
			query.RowLimit = this._rowLimit;
			// Default matches no case, so ViewAttributes keeps whatever SPQuery starts with.
			switch (this._scope)
			{
			case FriendlyQuery.QueryScope.ItemsInFolder:
				query.ViewAttributes = "Scope='FilesOnly'";
				break;
			case FriendlyQuery.QueryScope.AllItems:
				query.ViewAttributes = "Scope='Recursive'";
				break;
			case FriendlyQuery.QueryScope.AllItemsAndFolders:
				query.ViewAttributes = "Scope='RecursiveAll'";
				break;
			}
			return query;
		}

		public SPListItemCollection GetItems()
		{
			SPQuery query = this.GetQuery();
			// Runs against the list resolved during construction.
			return this._querySPList.GetItems(query);
		}

		/// <summary>
		/// Reads tokens left to right and, before acting on each one, checks it against list, the
		/// set of token types allowed next. The current clause then decides what the token means
		/// and which types may follow. Clauses must come as SELECT, FROM, an optional WHERE, then
		/// any number of ORDER BY and GROUP BY clauses in any order. WHERE cannot follow ORDER or
		/// GROUP, because neither state offers it.
		/// </summary>
		private void AnalyseQuery()
		{
			int pos = 0;
			// Stays true unless a NOT follows IS, so IS NULL yields IsNull and IS NOT NULL yields
			// IsNotNull; each IS resets it.
			bool bNot = true;
			this._status = FriendlyQuery.AnalyseStatus.Start;
			List<QueryTokenType> list = new List<QueryTokenType>();
			list.Add(QueryTokenType.Select);
			while (pos < this._queryString.Length)
			{
				this.JumpSpaces(ref pos);
				if (pos >= this._queryString.Length)
				{
					break;
				}
				QueryToken token = this.GetToken(ref pos);
				// An unexpected token throws a message naming the allowed types joined by '|', for
				// example 'From|Comma was expected.' after a view field.
				if (!list.Contains(token.Type))
				{
					string text = list[0].ToString();
					for (int i = 1; i < list.Count; i++)
					{
						text = text + "|" + list[i].ToString();
					}
					text += " was expected.";
					throw new Exception(text);
				}
				switch (this._status)
				{
				case FriendlyQuery.AnalyseStatus.Start:
					if (token.Type == QueryTokenType.Select)
					{
						this._status = FriendlyQuery.AnalyseStatus.ViewFields;
						list.Clear();
						list.Add(QueryTokenType.Field);
						list.Add(QueryTokenType.WildStar);
					}
					break;
				case FriendlyQuery.AnalyseStatus.ViewFields:
					// SELECT * keeps _viewFields empty and must be followed directly by FROM, so *
					// cannot be mixed with named fields.
					if (token.Type == QueryTokenType.WildStar)
					{
						list.Clear();
						list.Add(QueryTokenType.From);
					}
					else if (token.Type == QueryTokenType.Field)
					{
						this._viewFields.Add(new FieldToken(token));
						list.Clear();
						list.Add(QueryTokenType.From);
						list.Add(QueryTokenType.Comma);
					}
					else if (token.Type == QueryTokenType.Comma)
					{
						list.Clear();
						list.Add(QueryTokenType.Field);
					}
					else if (token.Type == QueryTokenType.From)
					{
						this._status = FriendlyQuery.AnalyseStatus.FromList;
						list.Clear();
						list.Add(QueryTokenType.Field);
					}
					break;
				case FriendlyQuery.AnalyseStatus.FromList:
					if (token.Type == QueryTokenType.Field)
					{
						// Any field-type token names the list, so both Tasks and [My Tasks] work.
						// Status stays FromList, so the next token is handled by the branches
						// below.
						this._queryList = token.Content;
						list.Clear();
						list.Add(QueryTokenType.Where);
						list.Add(QueryTokenType.Order);
						list.Add(QueryTokenType.Group);
					}
					else if (token.Type == QueryTokenType.Order || token.Type == QueryTokenType.Group)
					{
						if (token.Type == QueryTokenType.Order)
						{
							this._status = FriendlyQuery.AnalyseStatus.Order;
						}
						else
						{
							this._status = FriendlyQuery.AnalyseStatus.Group;
						}
						list.Clear();
						list.Add(QueryTokenType.By);
					}
					else if (token.Type == QueryTokenType.Where)
					{
						this._status = FriendlyQuery.AnalyseStatus.QueryExpr;
						list.Clear();
						list.Add(QueryTokenType.LeftParen);
						list.Add(QueryTokenType.Field);
					}
					break;
				case FriendlyQuery.AnalyseStatus.Order:
				case FriendlyQuery.AnalyseStatus.Group:
					if (token.Type == QueryTokenType.By)
					{
						list.Clear();
						list.Add(QueryTokenType.Field);
					}
					else if (token.Type == QueryTokenType.Field)
					{
						list.Clear();
						list.Add(QueryTokenType.Comma);
						if (this._status == FriendlyQuery.AnalyseStatus.Order)
						{
							// Each new OrderFieldToken starts ascending; only a DESC right after
							// it changes that.
							this._orderFields.Add(new OrderFieldToken(token));
							list.Add(QueryTokenType.Asc);
							list.Add(QueryTokenType.Desc);
							list.Add(QueryTokenType.Group);
							list.Add(QueryTokenType.Order);
						}
						else
						{
							this._groupFields.Add(new FieldToken(token));
							list.Add(QueryTokenType.Order);
							list.Add(QueryTokenType.Group);
						}
					}
					else if (token.Type == QueryTokenType.Asc || token.Type == QueryTokenType.Desc)
					{
						if (token.Type == QueryTokenType.Desc)
						{
							// DESC applies to the order field added last.
							this._orderFields[this._orderFields.Count - 1].Ascending = false;
						}
						list.Clear();
						list.Add(QueryTokenType.Comma);
						list.Add(QueryTokenType.Group);
						list.Add(QueryTokenType.Order);
					}
					else if (token.Type == QueryTokenType.Comma)
					{
						list.Clear();
						list.Add(QueryTokenType.Field);
					}
					else if (token.Type == QueryTokenType.Order || token.Type == QueryTokenType.Group)
					{
						// Starting another ORDER BY or GROUP BY appends to the existing lists, so
						// ORDER BY [A] ORDER BY [B] sorts by A, then B.
						if (token.Type == QueryTokenType.Order)
						{
							this._status = FriendlyQuery.AnalyseStatus.Order;
						}
						else
						{
							this._status = FriendlyQuery.AnalyseStatus.Group;
						}
						list.Clear();
						list.Add(QueryTokenType.By);
					}
					break;
				case FriendlyQuery.AnalyseStatus.QueryExpr:
					if (token.Type == QueryTokenType.LeftParen)
					{
						// Parentheses are kept in the infix list only so GetSuffixExpr can respect
						// grouping.
						this._exprFields.Add(token);
						list.Clear();
						list.Add(QueryTokenType.LeftParen);
						list.Add(QueryTokenType.Field);
					}
					else if (token.Type == QueryTokenType.RightParen)
					{
						this._exprFields.Add(token);
						list.Clear();
						list.Add(QueryTokenType.RightParen);
						list.Add(QueryTokenType.And);
						list.Add(QueryTokenType.Or);
						list.Add(QueryTokenType.Order);
						list.Add(QueryTokenType.Group);
					}
					else if (token.Type == QueryTokenType.Field)
					{
						list.Clear();
						// A field starts a new comparison. Its LeftToken stays a raw QueryToken
						// until ConvertFields replaces it with a resolved FieldToken.
						ExprToken expr = new ExprToken();
						expr.LeftToken = token;
						this._exprFields.Add(expr);
						list.Add(QueryTokenType.Is);
						list.AddRange(this._optTypes);
					}
					else if (this._optNumberTypes.Contains(token.Type))
					{
						// The operand completes the comparison added last, whose operator is
						// already set.
						ExprToken expr = this._exprFields[this._exprFields.Count - 1] as ExprToken;
						expr.RightToken = token;
						// For example, [Title] Contains 5 throws here, while [Title] = 5 passes.
						if ((expr.OptType == QueryTokenType.Contains || expr.OptType == QueryTokenType.BeginsWith) && expr.RightToken.Type != QueryTokenType.String && expr.RightToken.Type != QueryTokenType.Me)
						{
							throw new Exception("BeginsWith | Contains can only use string or ME on the right.");
						}
						list.Clear();
						list.Add(QueryTokenType.RightParen);
						list.Add(QueryTokenType.And);
						list.Add(QueryTokenType.Or);
						list.Add(QueryTokenType.Order);
						list.Add(QueryTokenType.Group);
					}
					else if (token.Type == QueryTokenType.Is)
					{
						bNot = true;
						list.Clear();
						list.Add(QueryTokenType.Null);
						list.Add(QueryTokenType.Not);
					}
					else if (token.Type == QueryTokenType.Not)
					{
						bNot = false;
						list.Clear();
						list.Add(QueryTokenType.Null);
					}
					else if (token.Type == QueryTokenType.Null)
					{
						// NULL finishes the comparison opened by the preceding field and IS.
						ExprToken expr = this._exprFields[this._exprFields.Count - 1] as ExprToken;
						if (bNot)
						{
							expr.OptType = QueryTokenType.IsNull;
						}
						else
						{
							expr.OptType = QueryTokenType.IsNotNull;
						}
						list.Clear();
						list.Add(QueryTokenType.RightParen);
						list.Add(QueryTokenType.And);
						list.Add(QueryTokenType.Or);
						list.Add(QueryTokenType.Order);
						list.Add(QueryTokenType.Group);
					}
					else if (this._optTypes.Contains(token.Type))
					{
						// The operator goes on the comparison just started by its field.
						ExprToken expr = this._exprFields[this._exprFields.Count - 1] as ExprToken;
						expr.OptType = token.Type;
						list.Clear();
						list.AddRange(this._optNumberTypes);
					}
					else if (token.Type == QueryTokenType.And || token.Type == QueryTokenType.Or)
					{
						// And and Or sit between comparisons in the infix list until GetSuffixExpr
						// places them after their operands.
						this._exprFields.Add(token);
						list.Clear();
						list.Add(QueryTokenType.LeftParen);
						list.Add(QueryTokenType.Field);
					}
					else if (token.Type == QueryTokenType.Order || token.Type == QueryTokenType.Group)
					{
						if (token.Type == QueryTokenType.Order)
						{
							this._status = FriendlyQuery.AnalyseStatus.Order;
						}
						else
						{
							this._status = FriendlyQuery.AnalyseStatus.Group;
						}
						list.Clear();
						list.Add(QueryTokenType.By);
					}
					break;
				}
			}
			// GetSuffixExpr replaces the infix list with postfix. CheckList must precede
			// ConvertFields because it builds _convertTable.
			this._exprFields = this.GetSuffixExpr();
			this.CheckList();
			this.ConvertFields();
		}

		private void CheckList()
		{
			try
			{
				// Any exception from the lookup by title is replaced with a message naming the
				// list.
				this._querySPList = this._queryWeb.Lists[this._queryList];
			}
			catch
			{
				throw new Exception("Cannot find a list named '" + this._queryList + "' in the web.");
			}
			this._convertTable = new Dictionary<string, SPField>();
			foreach (SPField current in this._querySPList.Fields)
			{
				if (!this._convertTable.ContainsKey(current.Title))
				{
					this._convertTable.Add(current.Title, current);
				}
			}
		}

		/// <summary>
		/// Each field named anywhere in the query must exist in the list, or ConvertField throws.
		/// </summary>
		private void ConvertFields()
		{
			foreach (FieldToken current in this._viewFields)
			{
				FieldToken token = current;
				this.ConvertField(token);
			}
			foreach (OrderFieldToken current2 in this._orderFields)
			{
				FieldToken token = current2;
				this.ConvertField(token);
			}
			foreach (FieldToken current3 in this._groupFields)
			{
				FieldToken token = current3;
				this.ConvertField(token);
			}
			foreach (QueryToken current4 in this._exprFields)
			{
				if (current4.Type == QueryTokenType.Expr)
				{
					ExprToken expr = current4 as ExprToken;
					// LeftToken is typed QueryToken, so this calls the overload that wraps it in a
					// new FieldToken and returns it. The other three lists already hold
					// FieldTokens, which are updated in place.
					expr.LeftToken = this.ConvertField(expr.LeftToken);
				}
			}
		}

		/// <summary>
		/// Fills InertalName and FieldType from the field whose title equals the token text; for
		/// example, [Due Date] takes the field titled 'Due Date'.
		/// </summary>
		private void ConvertField(FieldToken token)
		{
			if (!this._convertTable.ContainsKey(token.Content))
			{
				throw new Exception("There's no field named '" + token.Content + "' in the list.");
			}
			SPField sPField = this._convertTable[token.Content];
			token.InertalName = sPField.InternalName;
			token.FieldType = sPField.TypeAsString;
		}

		private FieldToken ConvertField(QueryToken token)
		{
			FieldToken fieldToken = new FieldToken(token);
			this.ConvertField(fieldToken);
			return fieldToken;
		}

		/// <summary>
		/// Converts the infix WHERE list to postfix with an operator stack. It compares the
		/// in-stack priority of the top token (first dictionary) with the incoming priority of the
		/// current one (second). And binds tighter than Or, equal operators associate to the left,
		/// '(' is always pushed and then lets any operator sit above it, and ')' pops down to its
		/// '(', which is discarded.
		/// </summary>
		private List<QueryToken> GetSuffixExpr()
		{
			Dictionary<QueryTokenType, int> dictionary = new Dictionary<QueryTokenType, int>();
			Dictionary<QueryTokenType, int> dictionary2 = new Dictionary<QueryTokenType, int>();
			// A Null token with priority 0 marks the stack bottom. The same token appended to the
			// input pops every remaining operator, since all of them have an in-stack priority
			// above 0.
			dictionary.Add(QueryTokenType.Null, 0);
			dictionary2.Add(QueryTokenType.Null, 0);
			dictionary.Add(QueryTokenType.LeftParen, 1);
			dictionary2.Add(QueryTokenType.LeftParen, 6);
			dictionary.Add(QueryTokenType.RightParen, 6);
			dictionary2.Add(QueryTokenType.RightParen, 1);
			dictionary.Add(QueryTokenType.And, 5);
			dictionary2.Add(QueryTokenType.And, 4);
			dictionary.Add(QueryTokenType.Or, 3);
			dictionary2.Add(QueryTokenType.Or, 2);
			Stack<QueryToken> stack = new Stack<QueryToken>();
			QueryToken item = new QueryToken();
			item.Type = QueryTokenType.Null;
			stack.Push(item);
			List<QueryToken> list = new List<QueryToken>();
			this._exprFields.Add(item);
			QueryToken token = null;
			// Example: A AND B OR C becomes A B AND C OR. OR arrives with priority 2 and pops AND
			// (5), then the closing Null pops OR (3).
			foreach (QueryToken current in this._exprFields)
			{
				if (current.Type == QueryTokenType.Expr)
				{
					list.Add(current);
				}
				else if (current.Type == QueryTokenType.RightParen)
				{
					token = stack.Pop();
					while (token.Type != QueryTokenType.LeftParen)
					{
						list.Add(token);
						token = stack.Pop();
					}
				}
				else
				{
					token = stack.Pop();
					while (dictionary[token.Type] > dictionary2[current.Type])
					{
						list.Add(token);
						token = stack.Pop();
					}
					stack.Push(token);
					stack.Push(current);
				}
			}
			// Once every operator is out, only the two Null markers remain, and this loop leaves
			// them out of the result.
			while (stack.Count > 2)
			{
				list.Add(stack.Pop());
			}
			// With no WHERE clause only the markers were processed, so the result is empty.
			return list;
		}

		/// <summary>
		/// Evaluates the postfix list with a stack. Comparisons are pushed, and each And/Or pops
		/// two entries and pushes a combined ExprToken of type Null whose Content is already XML,
		/// which GetExprXml returns unchanged.
		/// </summary>
		private string GetQueryXml()
		{
			StringBuilder stringBuilder = new StringBuilder();
			if (this._exprFields.Count > 0)
			{
				stringBuilder.Append("<Where>");
				Stack<ExprToken> stack = new Stack<ExprToken>();
				foreach (QueryToken current in this._exprFields)
				{
					if (current is ExprToken)
					{
						stack.Push(current as ExprToken);
					}
					else
					{
						// The enum names And and Or are written as the CAML element names, so
						// renaming those members changes the XML.
						string text = "<" + current.Type.ToString() + ">";
						ExprToken expr = stack.Pop();
						// The second pop is the left operand and is written first, so A B AND
						// gives <And>A B</And> in written order.
						ExprToken expr2 = stack.Pop();
						text += this.GetExprXml(expr2);
						text += this.GetExprXml(expr);
						text = text + "</" + current.Type.ToString() + ">";
						ExprToken expr3 = new ExprToken();
						expr3.Type = QueryTokenType.Null;
						expr3.Content = text;
						stack.Push(expr3);
					}
				}
				// After the whole list, the stack holds the single root condition.
				stringBuilder.Append(this.GetExprXml(stack.Pop()));
				stringBuilder.Append("</Where>");
			}
			if (this._orderFields.Count > 0)
			{
				stringBuilder.Append("<OrderBy>");
				foreach (OrderFieldToken current2 in this._orderFields)
				{
					stringBuilder.Append("<FieldRef Name='" + current2.InertalName + "' ");
					// Only descending fields get an attribute; ascending ones rely on the CAML
					// default.
					if (!current2.Ascending)
					{
						stringBuilder.Append("Ascending='FALSE' ");
					}
					stringBuilder.Append("/>");
				}
				stringBuilder.Append("</OrderBy>");
			}
			if (this._groupFields.Count > 0)
			{
				stringBuilder.Append("<GroupBy>");
				foreach (FieldToken current3 in this._groupFields)
				{
					stringBuilder.Append("<FieldRef Name='" + current3.InertalName + "' />");
				}
				stringBuilder.Append("</GroupBy>");
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Writes one comparison as a CAML element named after OptType (Eq, Lt, Contains, IsNull
		/// and so on), with the field's internal name in FieldRef. Combined entries of type Null
		/// already carry their XML.
		/// </summary>
		private string GetExprXml(ExprToken expr)
		{
			if (expr.Type == QueryTokenType.Null)
			{
				return expr.Content;
			}
			StringBuilder stringBuilder = new StringBuilder();
			// With ME on the right, the field is compared, with the operator given, against the
			// current user's integer id.
			if (expr.RightToken != null && expr.RightToken.Type == QueryTokenType.Me)
			{
				stringBuilder.Append("<" + expr.OptType.ToString() + "><FieldRef Name='" + (expr.LeftToken as FieldToken).InertalName + "'/>");
				stringBuilder.Append("<Value Type='Integer'><UserID Type='Integer' /></Value></" + expr.OptType.ToString() + ">");
			}
			else
			{
				stringBuilder.Append("<" + expr.OptType.ToString() + ">");
				stringBuilder.Append("<FieldRef Name='" + (expr.LeftToken as FieldToken).InertalName + "'/>");
				// IS NULL and IS NOT NULL have no RightToken, so no Value element is written.
				if (expr.RightToken != null)
				{
					// The value type is always the left field's TypeAsString, whatever kind of
					// literal was typed.
					stringBuilder.Append("<Value Type='" + (expr.LeftToken as FieldToken).FieldType + "'>");
					if (expr.RightToken.Type == QueryTokenType.Now || expr.RightToken.Type == QueryTokenType.Today)
					{
						// NOW and TODAY become <Now/> and <Today/> elements rather than literal
						// text.
						stringBuilder.Append("<" + expr.RightToken.Type.ToString() + "/>");
					}
					else
					{
						// Strings and numbers go in as typed, with XML special characters escaped;
						// for example, a & b becomes a &amp; b.
						stringBuilder.Append(System.Security.SecurityElement.Escape(expr.RightToken.Content));
					}
					stringBuilder.Append("</Value>");
				}
				stringBuilder.Append("</" + expr.OptType.ToString() + ">");
			}
			return stringBuilder.ToString();
		}

		private string GetViewFieldsXml()
		{
			// SELECT * gives null here, which GetQuery then assigns to ViewFields.
			if (this._viewFields.Count == 0)
			{
				return null;
			}
			StringBuilder stringBuilder = new StringBuilder();
			foreach (FieldToken current in this._viewFields)
			{
				stringBuilder.Append("<FieldRef Name='" + current.InertalName + "'/>");
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Skips only space, tab, carriage return and line feed.
		/// </summary>
		private void JumpSpaces(ref int pos)
		{
			while (pos < this._queryString.Length && " \t\r\n".IndexOf(this._queryString[pos]) > -1)
			{
				pos++;
			}
		}

		/// <summary>
		/// Reads one token at pos, which must point at a non-space character, and advances pos past
		/// it. Quoted strings and bracketed names return early; every other branch falls through to
		/// the final return.
		/// </summary>
		private QueryToken GetToken(ref int pos)
		{
			QueryToken queryToken = new QueryToken();
			char c = this._queryString[pos];
			if (c == ',')
			{
				queryToken.Content = ",";
				queryToken.Type = QueryTokenType.Comma;
				pos++;
			}
			else if (c == '*')
			{
				queryToken.Content = "*";
				queryToken.Type = QueryTokenType.WildStar;
				pos++;
			}
			else if (c == '(')
			{
				queryToken.Content = "(";
				queryToken.Type = QueryTokenType.LeftParen;
				pos++;
			}
			else if (c == ')')
			{
				queryToken.Content = ")";
				queryToken.Type = QueryTokenType.RightParen;
				pos++;
			}
			else if (c == '=')
			{
				queryToken.Content = "=";
				queryToken.Type = QueryTokenType.Eq;
				pos++;
			}
			else if (c == '!')
			{
				// '!' is only valid as the start of '!='.
				if (pos == this._queryString.Length - 1 || this._queryString[pos + 1] != '=')
				{
					throw new Exception("Invalid operator '!'");
				}
				queryToken.Content = "!=";
				queryToken.Type = QueryTokenType.Neq;
				pos += 2;
			}
			else if (c == '>')
			{
				// A '>' or '<' as the last character throws, because the next character is read to
				// tell, for example, > from >=.
				if (pos == this._queryString.Length - 1)
				{
					throw new Exception("Invalid end");
				}
				if (this._queryString[pos + 1] == '=')
				{
					queryToken.Content = ">=";
					queryToken.Type = QueryTokenType.Geq;
					pos += 2;
				}
				else
				{
					queryToken.Content = ">";
					queryToken.Type = QueryTokenType.Gt;
					pos++;
				}
			}
			else if (c == '<')
			{
				if (pos == this._queryString.Length - 1)
				{
					throw new Exception("Invalid end");
				}
				if (this._queryString[pos + 1] == '=')
				{
					queryToken.Content = "<=";
					queryToken.Type = QueryTokenType.Leq;
					pos += 2;
				}
				else if (this._queryString[pos + 1] == '>')
				{
					queryToken.Content = "<>";
					queryToken.Type = QueryTokenType.Neq;
					pos += 2;
				}
				else
				{
					queryToken.Content = "<";
					queryToken.Type = QueryTokenType.Lt;
					pos++;
				}
			}
			else
			{
				if (c == '"' || c == '\'')
				{
					// Either quote character starts a string that ends at the next occurrence of
					// that same character, so "it's" is one string while 'it's' ends after it.
					int num = this._queryString.IndexOf(c, pos + 1);
					if (num == -1)
					{
						throw new Exception("A '" + c.ToString() + "' was expected.");
					}
					queryToken.Content = this._queryString.Substring(pos + 1, num - pos - 1);
					queryToken.Type = QueryTokenType.String;
					pos = num + 1;
					return queryToken;
				}
				if (c == '[')
				{
					// Brackets allow names with spaces or keyword text, such as [Order Date]; the
					// brackets are dropped.
					int num = this._queryString.IndexOf(']', pos + 1);
					if (num == -1)
					{
						throw new Exception("A ']' was expected.");
					}
					queryToken.Content = this._queryString.Substring(pos + 1, num - pos - 1);
					queryToken.Type = QueryTokenType.Field;
					pos = num + 1;
					return queryToken;
				}
				// A number starts with '-', '.' or a digit and continues over digits and dots
				// only. Its text is checked with double.Parse but kept as written, so '1.2.3' or a
				// lone '-' throws while '-0.5' stays '-0.5'.
				if (c == '-' || c == '.' || (c >= '0' && c <= '9'))
				{
					int num = pos + 1;
					while (num < this._queryString.Length && (this._queryString[num] == '.' || (this._queryString[num] >= '0' && this._queryString[num] <= '9')))
					{
						num++;
					}
					queryToken.Content = this._queryString.Substring(pos, num - pos);
					queryToken.Type = QueryTokenType.Number;
					try
					{
						// Parsing uses the invariant culture.
						double.Parse(queryToken.Content, System.Globalization.CultureInfo.InvariantCulture);
					}
					catch
					{
						throw new Exception("Invalid number");
					}
					pos = num;
				}
				else
				{
					// Any other run of characters up to whitespace or one of , ( ) ! = < > is a
					// word. Keywords match case-insensitively, and any other word, such as Title,
					// becomes a field name.
					int num = pos + 1;
					while (num < this._queryString.Length && " \t\r\n,()!=<>".IndexOf(this._queryString[num]) == -1)
					{
						num++;
					}
					queryToken.Content = this._queryString.Substring(pos, num - pos);
					string key;
					switch (key = queryToken.Content.ToUpperInvariant())
					{
					case "SELECT":
						queryToken.Type = QueryTokenType.Select;
						break;
					case "FROM":
						queryToken.Type = QueryTokenType.From;
						break;
					case "WHERE":
						queryToken.Type = QueryTokenType.Where;
						break;
					case "ORDER":
						queryToken.Type = QueryTokenType.Order;
						break;
					case "GROUP":
						queryToken.Type = QueryTokenType.Group;
						break;
					case "BY":
						queryToken.Type = QueryTokenType.By;
						break;
					case "IS":
						queryToken.Type = QueryTokenType.Is;
						break;
					case "NOT":
						queryToken.Type = QueryTokenType.Not;
						break;
					case "NULL":
						queryToken.Type = QueryTokenType.Null;
						break;
					case "CONTAINS":
						queryToken.Type = QueryTokenType.Contains;
						break;
					case "BEGINSWITH":
						queryToken.Type = QueryTokenType.BeginsWith;
						break;
					case "AND":
						queryToken.Type = QueryTokenType.And;
						break;
					case "OR":
						queryToken.Type = QueryTokenType.Or;
						break;
					case "NOW":
						queryToken.Type = QueryTokenType.Now;
						break;
					case "ME":
						queryToken.Type = QueryTokenType.Me;
						break;
					case "ASC":
						queryToken.Type = QueryTokenType.Asc;
						break;
					case "DESC":
						queryToken.Type = QueryTokenType.Desc;
						break;
					case "TODAY":
						queryToken.Type = QueryTokenType.Today;
						break;
					default:
						queryToken.Type = QueryTokenType.Field;
						break;
					}
					pos = num;
				}
			}
			return queryToken;
		}

		/// <summary>
		/// Prints the parsed view, order, group and postfix expression lists to the console,
		/// showing each order field's Ascending value in brackets.
		/// </summary>
		internal void Test()
		{
			Console.WriteLine("View Fields:");
			Console.WriteLine("------------------------------");
			foreach (FieldToken current in this._viewFields)
			{
				QueryToken token = current;
				Console.WriteLine(token.Content);
			}
			Console.WriteLine();
			Console.WriteLine("Order By:");
			Console.WriteLine("------------------------------");
			foreach (OrderFieldToken current2 in this._orderFields)
			{
				Console.WriteLine(current2.Content + "(" + current2.Ascending + ")");
			}
			Console.WriteLine();
			Console.WriteLine("Group By:");
			Console.WriteLine("------------------------------");
			foreach (FieldToken current3 in this._groupFields)
			{
				QueryToken token = current3;
				Console.WriteLine(token.Content);
			}
			Console.WriteLine();
			Console.WriteLine("Expr:" + this._exprFields.Count);
			Console.WriteLine("------------------------------");
			foreach (QueryToken current4 in this._exprFields)
			{
				if (current4 is ExprToken)
				{
					ExprToken expr = current4 as ExprToken;
					Console.Write(expr.LeftToken.Content + "(" + expr.LeftToken.Type.ToString() + ") ");
					Console.Write(expr.OptType.ToString() + " ");
					if (expr.RightToken != null)
					{
						Console.Write(expr.RightToken.Content + "(" + expr.RightToken.Type.ToString() + ")");
					}
					Console.WriteLine();
				}
				else
				{
					Console.WriteLine(current4.Content);
				}
			}
		}

		/// <summary>
		/// Order and Group share one branch in AnalyseQuery, which tells them apart only when
		/// adding a field.
		/// </summary>
		private enum AnalyseStatus
		{
			Start,
			ViewFields,
			FromList,
			QueryExpr,
			Order,
			Group,
		}

		/// <summary>
		/// GetQuery maps these to the Scope values FilesOnly, Recursive and RecursiveAll; Default
		/// sets no scope.
		/// </summary>
		public enum QueryScope
		{
			Default,
			ItemsInFolder,
			AllItems,
			AllItemsAndFolders,
		}
	}
}
