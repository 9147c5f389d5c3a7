/*
 * Translates a SQL-like text such as SELECT [Title] FROM Tasks WHERE [Status] = 'Open' ORDER BY
 * [Modified] DESC into CAML strings for a SharePoint SPQuery, and runs that query against the
 * named list. All parsing happens in the constructor. AnalyseQuery reads tokens with GetToken and
 * uses a set of allowed next token types as a state machine to fill the view, order, group and
 * condition lists. It then puts the conditions in postfix order, looks the list up, and maps each
 * display name to its internal name and type. GetQueryXml and GetViewFieldsXml build the stored
 * strings once, while GetQuery reads RowLimit, QueryFolder and Scope on every call. Syntax errors,
 * unknown lists and unknown fields all surface as plain Exceptions thrown from the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;

namespace ZenvoRix.Tools
{
    /// <summary>
    /// Friendly Query Tool
    /// FriendlyQuery提供了一个类似SQL语句友好查询语法，整个设计是非常简洁和容易理解的，
    /// 除了基本的查询、排序和分组功能外，还提供了对我的文档和当前日期这一关键词的支持，
    /// 同时支持包含文件夹的查询层级的定义，基本实现了在WebPart里随意定义查询语句而不需要自己写Caml的需要
    /// </summary>
    public class FriendlyQuery
    {
        /// <summary>
        /// 查询作用域
        ///         * Default 默认
        ///         * ItemsInFolder 该文件夹里的文件
        ///         * AllItems 该文件夹和文件夹里的所有文件
        ///         * AllItemsAndFolders 该文件夹以及文件夹里的所有文件和子文件夹
        /// 作用域通过SPQuery的ViewAttributes来实现
        /// </summary>
        public enum QueryScope
        {
            /// <summary>
            /// Default
            /// </summary>
            Default,
            /// <summary>
            /// ItemsInFolder
            /// </summary>
            ItemsInFolder,
            /// <summary>
            /// AllItems
            /// </summary>
            AllItems,
            /// <summary>
            /// AllItemsAndFolders
            /// </summary>
            AllItemsAndFolders
        }

        /// <summary>
        /// Display-name field tokens listed after SELECT. This stays empty for SELECT *, which
        /// makes GetViewFieldsXml return null.
        /// </summary>
        private List<FieldToken> _viewFields;
        /// <summary>
        /// ORDER BY fields in written order. Each starts ascending, and a following DESC flips the
        /// most recently added one.
        /// </summary>
        private List<OrderFieldToken> _orderFields;
        /// <summary>
        /// GROUP BY fields in written order, emitted as FieldRef elements inside GroupBy.
        /// </summary>
        private List<FieldToken> _groupFields;
        /// <summary>
        /// Condition tokens. During parsing this holds ExprTokens, parentheses and And/Or in infix
        /// order. AnalyseQuery then replaces it with the postfix list from GetSuffixExpr, which
        /// ConvertFields and GetQueryXml both walk.
        /// </summary>
        private List<QueryToken> _exprFields;
        /// <summary>
        /// Maps each list field's display title to its SPField and is filled by CheckList. Lookups
        /// use the default string comparer, so query names must match the title's case exactly.
        /// </summary>
        private Dictionary<string, SPField> _convertTable;
        /// <summary>
        /// Current parser section; it decides which branch of AnalyseQuery handles the next token.
        /// </summary>
        private AnalyseStatus _status;
        /// <summary>
        /// int.MaxValue converted to uint, so the default limit is 2147483647 rows.
        /// </summary>
        private uint _rowLimit = int.MaxValue;
        private string _queryString;
        private SPWeb _queryWeb;
        /// <summary>
        /// List title taken from the token that follows FROM.
        /// </summary>
        private string _queryList;
        /// <summary>
        /// Token types accepted on the right of a comparison: number, quoted string, ME, NOW and
        /// TODAY.
        /// </summary>
        private List<QueryTokenType> _optNumberTypes;
        /// <summary>
        /// Comparison operators that may follow a field in a condition. IS is handled separately
        /// because it becomes IsNull or IsNotNull rather than a stored operator.
        /// </summary>
        private List<QueryTokenType> _optTypes;
        /// <summary>
        /// Resolved by CheckList from _queryList; GetItems runs the query against it.
        /// </summary>
        private SPList _querySPList;
        private SPFolder _queryFolder;
        /// <summary>
        /// The constructor sets ItemsInFolder, so Default, which writes no ViewAttributes, is used
        /// only when a caller assigns it.
        /// </summary>
        private QueryScope _scope;
        /// <summary>
        /// Built once by the constructor from the parsed tokens; changing properties later does not
        /// rebuild it.
        /// </summary>
        private string _queryXml;
        private string _viewFieldsStr;

        /// <summary>
        /// SPList Object
        /// </summary>
        public SPList QueryList
        {
            get { return _querySPList; }
        }

        /// <summary>
        /// Query Folder Object
        /// </summary>
        public SPFolder QueryFolder
        {
            get
            {
                return _queryFolder;
            }
            set
            {
                // GetQuery applies the folder only when it is non-null; the query text itself is
                // unaffected.
                _queryFolder = value;
            }
        }

        /// <summary>
        /// Count of rows restriction
        /// </summary>
        public uint RowLimit
        {
            get
            {
                return _rowLimit;
            }
            set
            {
                // Read on each GetQuery call, so it can be changed after construction.
                _rowLimit = value;
            }
        }

        /// <summary>
        /// Query Scope
        /// </summary>
        public QueryScope Scope
        {
            get
            {
                return _scope;
            }
            set
            {
                // GetQuery maps this to a Scope view attribute on each call.
                _scope = value;
            }
        }

        /// <summary>
        /// Query XML for SPQuery.Query
        /// </summary>
        public string QueryXml
        {
            get
            {
                return _queryXml;
            }
        }

        /// <summary>
        /// View Fields XML for SPQuery.ViewFields
        /// </summary>
        public string ViewFields
        {
            get
            {
                return _viewFieldsStr;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="queryWeb"></param>
        /// <param name="queryString"></param>
        public FriendlyQuery(SPWeb queryWeb, string queryString)
        {
            _queryWeb = queryWeb;
            _queryString = queryString;
            // The starting scope is files only within the folder (Scope='FilesOnly'), not Default.
            _scope = QueryScope.ItemsInFolder;
            _viewFields = new List<FieldToken>();
            _orderFields = new List<OrderFieldToken>();
            _groupFields = new List<FieldToken>();
            _exprFields = new List<QueryToken>();
            // Operand types allowed after a comparison operator, used both as the allowed next set
            // and to recognise an operand token.
            _optNumberTypes = new List<QueryTokenType>();
            _optNumberTypes.Add(QueryTokenType.Number);
            _optNumberTypes.Add(QueryTokenType.String);
            _optNumberTypes.Add(QueryTokenType.Me);
            _optNumberTypes.Add(QueryTokenType.Now);
            _optNumberTypes.Add(QueryTokenType.Today);
            // Operators allowed after a field. Their enum names double as CAML element names in
            // GetExprXml.
            _optTypes = new List<QueryTokenType>();
            _optTypes.Add(QueryTokenType.Contains);
            _optTypes.Add(QueryTokenType.BeginsWith);
            _optTypes.Add(QueryTokenType.Eq);
            _optTypes.Add(QueryTokenType.Neq);
            _optTypes.Add(QueryTokenType.Lt);
            _optTypes.Add(QueryTokenType.Leq);
            _optTypes.Add(QueryTokenType.Gt);
            _optTypes.Add(QueryTokenType.Geq);

            // Parsing must finish before the XML builders run, because it fills the token lists
            // and, through ConvertFields, the internal names and field types that they emit. Any
            // syntax, list or field error is thrown here, out of the constructor.
            AnalyseQuery();
            // _exprFields is already in postfix order at this point, which GetQueryXml needs for
            // its stack evaluation.
            _queryXml = GetQueryXml();
            _viewFieldsStr = GetViewFieldsXml();
        }

        /// <summary>
        /// Get a SPQuery which contains the query of string
        /// </summary>
        /// <returns>SPQuery object</returns>
        public SPQuery GetQuery()
        {
            SPQuery query = new SPQuery();

            // Reuses the strings built in the constructor, but creates a new SPQuery on each call.
            query.Query = _queryXml;
            query.ViewFields = _viewFieldsStr;
            if (_queryFolder != null)
                query.Folder = _queryFolder;
            query.RowLimit = _rowLimit;
            // Default has no case, so it writes no ViewAttributes. For example, Scope = AllItems
            // yields Scope='Recursive', and AllItemsAndFolders yields Scope='RecursiveAll'.
            switch (_scope)
            {
                case QueryScope.ItemsInFolder:
                    query.ViewAttributes = "Scope='FilesOnly'";
                    break;
                case QueryScope.AllItems:
                    query.ViewAttributes = "Scope='Recursive'";
                    break;
                case QueryScope.AllItemsAndFolders:
                    query.ViewAttributes = "Scope='RecursiveAll'";
                    break;
            }
            return query;
        }

        /// <summary>
        /// Get list items from the query object
        /// </summary>
        /// <returns>SPListItemCollection</returns>
        public SPListItemCollection GetItems()
        {
            // Builds a fresh SPQuery, so the current RowLimit, QueryFolder and Scope apply.
            SPQuery query = GetQuery();
            return _querySPList.GetItems(query);
        }

        # region 分析语句

        /// <summary>
        /// Single pass over the text. Each token must be one of waitTypes, the set of types allowed
        /// next, and the branch for the current _status records it and sets the next allowed set.
        /// For example, SELECT [A] FROM L WHERE [A] = 1 moves through Start, ViewFields, FromList
        /// and QueryExpr. The loop ends when the text runs out.
        /// </summary>
        private void AnalyseQuery()
        {
            int pos = 0;
            // Tells whether a pending IS NULL is positive. IS sets it to true and a following NOT
            // sets it to false before NULL reads it.
            bool find = true;
            _status = AnalyseStatus.Start;
            List<QueryTokenType> waitTypes = new List<QueryTokenType>();
            // The text has to begin with SELECT.
            waitTypes.Add(QueryTokenType.Select);

            while (pos < _queryString.Length)
            {
                // Whitespace may follow the last token, so the length is checked again before a
                // token is read.
                JumpSpaces(ref pos);
                if (pos >= _queryString.Length)
                    break;
                QueryToken newToken = GetToken(ref pos);

                // The message lists every allowed type by enum name, joined with |. For example, a
                // stray token after a SELECT field gives 'From|Comma was expected.'
                if (!waitTypes.Contains(newToken.Type))
                {
                    string waitText = waitTypes[0].ToString();
                    for (int i = 1; i < waitTypes.Count; i++)
                        waitText += "|" + waitTypes[i].ToString();
                    waitText += " was expected.";
                    throw new Exception(waitText);
                }

                if (_status == AnalyseStatus.Start)
                {
                    if (newToken.Type == QueryTokenType.Select)
                    {
                        _status = AnalyseStatus.ViewFields;
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.Field);
                        waitTypes.Add(QueryTokenType.WildStar);
                    }
                }
                else if (_status == AnalyseStatus.ViewFields)
                {
                    // With * no view fields are recorded and only FROM may follow, so * cannot be
                    // mixed with named fields.
                    if (newToken.Type == QueryTokenType.WildStar)
                    {
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.From);
                    }
                    else if (newToken.Type == QueryTokenType.Field)
                    {
                        // A comma is allowed only right after a field, and only a field may follow
                        // the comma, so empty entries such as [A],,[B] are rejected.
                        _viewFields.Add(new FieldToken(newToken));
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.From);
                        waitTypes.Add(QueryTokenType.Comma);
                    }
                    else if (newToken.Type == QueryTokenType.Comma)
                    {
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.Field);
                    }
                    else if (newToken.Type == QueryTokenType.From)
                    {
                        _status = AnalyseStatus.FromList;
                        waitTypes.Clear();
                        // The list name is read as a Field token, so it may be a bare word or a
                        // bracketed name with spaces.
                        waitTypes.Add(QueryTokenType.Field);
                    }
                }
                else if (_status == AnalyseStatus.FromList)
                {
                    if (newToken.Type == QueryTokenType.Field)
                    {
                        // Only WHERE, ORDER or GROUP may follow the list name.
                        _queryList = newToken.Content;
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.Where);
                        waitTypes.Add(QueryTokenType.Order);
                        waitTypes.Add(QueryTokenType.Group);
                    }
                    else if (newToken.Type == QueryTokenType.Order || newToken.Type == QueryTokenType.Group)
                    {
                        if (newToken.Type == QueryTokenType.Order)
                            _status = AnalyseStatus.Order;
                        else
                            _status = AnalyseStatus.Group;
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.By);
                    }
                    else if (newToken.Type == QueryTokenType.Where)
                    {
                        // A condition begins with a field or an opening parenthesis.
                        _status = AnalyseStatus.QueryExpr;
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.LeftParen);
                        waitTypes.Add(QueryTokenType.Field);
                    }
                }
                else if (_status == AnalyseStatus.Order || _status == AnalyseStatus.Group)
                {
                    // ORDER BY and GROUP BY share this branch; _status decides which list a field
                    // goes to.
                    if (newToken.Type == QueryTokenType.By)
                    {
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.Field);
                    }
                    else if (newToken.Type == QueryTokenType.Field)
                    {
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.Comma);
                        // An order field may be followed by ASC or DESC; a group field may not.
                        if (_status == AnalyseStatus.Order)
                        {
                            _orderFields.Add(new OrderFieldToken(newToken));
                            waitTypes.Add(QueryTokenType.Asc);
                            waitTypes.Add(QueryTokenType.Desc);
                            waitTypes.Add(QueryTokenType.Group);
                            waitTypes.Add(QueryTokenType.Order);
                        }
                        else
                        {
                            _groupFields.Add(new FieldToken(newToken));
                            waitTypes.Add(QueryTokenType.Order);
                            waitTypes.Add(QueryTokenType.Group);
                        }
                    }
                    else if (newToken.Type == QueryTokenType.Asc || newToken.Type == QueryTokenType.Desc)
                    {
                        // Only DESC changes anything, because OrderFieldToken starts ascending. It
                        // applies to the most recently added order field.
                        if (newToken.Type == QueryTokenType.Desc)
                            _orderFields[_orderFields.Count - 1].bAsc = false;
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.Comma);
                        waitTypes.Add(QueryTokenType.Group);
                        waitTypes.Add(QueryTokenType.Order);
                    }
                    else if (newToken.Type == QueryTokenType.Comma)
                    {
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.Field);
                    }
                    else if (newToken.Type == QueryTokenType.Order || newToken.Type == QueryTokenType.Group)
                    {
                        // ORDER BY and GROUP BY may follow each other in any order and may repeat,
                        // with fields from repeated clauses appended to the same list. WHERE is no
                        // longer accepted after them.
                        if (newToken.Type == QueryTokenType.Order)
                            _status = AnalyseStatus.Order;
                        else
                            _status = AnalyseStatus.Group;
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.By);
                    }
                }
                else if (_status == AnalyseStatus.QueryExpr)
                {
                    if (newToken.Type == QueryTokenType.LeftParen)
                    {
                        // Parentheses are kept as tokens so that GetSuffixExpr can resolve
                        // grouping.
                        _exprFields.Add(newToken);
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.LeftParen);
                        waitTypes.Add(QueryTokenType.Field);
                    }
                    else if (newToken.Type == QueryTokenType.RightParen)
                    {
                        // After a closing parenthesis, another ), AND, OR, ORDER or GROUP may
                        // follow.
                        _exprFields.Add(newToken);
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.RightParen);
                        waitTypes.Add(QueryTokenType.And);
                        waitTypes.Add(QueryTokenType.Or);
                        waitTypes.Add(QueryTokenType.Order);
                        waitTypes.Add(QueryTokenType.Group);
                    }
                    else if (newToken.Type == QueryTokenType.Field)
                    {
                        waitTypes.Clear();

                        // Each comparison becomes one ExprToken holding the raw field token.
                        // OptType stays Null until an operator or IS NULL fills it.
                        ExprToken expr = new ExprToken();
                        expr.LeftToken = newToken;
                        _exprFields.Add(expr);
                        waitTypes.Add(QueryTokenType.Is);
                        waitTypes.AddRange(_optTypes);
                    }
                    else if (_optNumberTypes.Contains(newToken.Type))
                    {
                        // The last entry is the ExprToken created for the field, because an
                        // operator token adds nothing to _exprFields between them.
                        ExprToken expr = _exprFields[_exprFields.Count - 1] as ExprToken;
                        expr.RightToken = newToken;
                        // For example, [Title] CONTAINS 5 throws here, while [Title] CONTAINS 'ab'
                        // and [Title] CONTAINS ME pass.
                        if (expr.OptType == QueryTokenType.Contains ||
                            expr.OptType == QueryTokenType.BeginsWith)
                        {
                            if (expr.RightToken.Type != QueryTokenType.String && 
                                expr.RightToken.Type != QueryTokenType.Me)
                            {
                                throw new Exception("BeginsWith | Contains can only use string or ME on the right.");
                            }
                        }

                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.RightParen);
                        waitTypes.Add(QueryTokenType.And);
                        waitTypes.Add(QueryTokenType.Or);
                        waitTypes.Add(QueryTokenType.Order);
                        waitTypes.Add(QueryTokenType.Group);
                    }
                    else if (newToken.Type == QueryTokenType.Is)
                    {
                        find = true;
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.Null);
                        waitTypes.Add(QueryTokenType.Not);
                    }
                    else if (newToken.Type == QueryTokenType.Not)
                    {
                        find = false;
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.Null);
                    }
                    else if (newToken.Type == QueryTokenType.Null)
                    {
                        // IS NULL leaves RightToken null, and GetExprXml uses that to omit the
                        // Value element.
                        ExprToken expr = _exprFields[_exprFields.Count - 1] as ExprToken;
                        if (find)
                            expr.OptType = QueryTokenType.IsNull;
                        else
                            expr.OptType = QueryTokenType.IsNotNull;
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.RightParen);
                        waitTypes.Add(QueryTokenType.And);
                        waitTypes.Add(QueryTokenType.Or);
                        waitTypes.Add(QueryTokenType.Order);
                        waitTypes.Add(QueryTokenType.Group);
                    }
                    else if (_optTypes.Contains(newToken.Type))
                    {
                        (_exprFields[_exprFields.Count - 1] as ExprToken).OptType = newToken.Type;
                        // The operator has just been stored on the pending expression, so only an
                        // operand type may come next.
                        waitTypes.Clear();
                        waitTypes.AddRange(_optNumberTypes);
                    }
                    else if (newToken.Type == QueryTokenType.And || newToken.Type == QueryTokenType.Or)
                    {
                        // AND and OR go into the infix list for GetSuffixExpr, and the next item
                        // starts a new condition.
                        _exprFields.Add(newToken);
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.LeftParen);
                        waitTypes.Add(QueryTokenType.Field);
                    }
                    else if (newToken.Type == QueryTokenType.Order || newToken.Type == QueryTokenType.Group)
                    {
                        if (newToken.Type == QueryTokenType.Order)
                            _status = AnalyseStatus.Order;
                        else
                            _status = AnalyseStatus.Group;
                        waitTypes.Clear();
                        waitTypes.Add(QueryTokenType.By);
                    }
                }
            }

            // Order matters here. The postfix rewrite replaces _exprFields before ConvertFields
            // walks it, and CheckList must fill _convertTable before ConvertFields looks names up.
            _exprFields = GetSuffixExpr();
            CheckList();
            ConvertFields();
        }

        /// <summary>
        /// Get the SPList object
        /// </summary>
        private void CheckList()
        {
            try
            {
                // Looks the list up by the name written after FROM. Any exception from the indexer
                // is reported as a missing list with that name.
                _querySPList = _queryWeb.Lists[_queryList];
            }
            catch
            {
                throw new Exception("Cannot find a list named '" + _queryList + "' in the web.");
            }
            // Map the display names of the fields to the fields
            _convertTable = new Dictionary<string, SPField>();
            // Keys are display titles. When two fields share a title, only the first in the
            // collection is kept, so a query name resolves to that one.
            foreach (SPField field in _querySPList.Fields)
            {
                if (!_convertTable.ContainsKey(field.Title)) _convertTable.Add(field.Title, field);
            }
        }

        private void ConvertFields()
        {
            // Every field named anywhere in the query must exist in the list, or construction
            // fails with the missing name.
            foreach (FieldToken token in _viewFields)
            {
                ConvertField(token);
            }
            foreach (FieldToken token in _orderFields)
            {
                ConvertField(token);
            }
            foreach (FieldToken token in _groupFields)
            {
                ConvertField(token);
            }
            // Only entries of Type Expr carry fields; the And and Or entries in the postfix list
            // are skipped. The raw left token is replaced with a converted FieldToken copy.
            foreach (QueryToken token in _exprFields)
            {
                if (token.Type == QueryTokenType.Expr)
                {
                    ExprToken expr = token as ExprToken;
                    expr.LeftToken = ConvertField(expr.LeftToken);
                }
            }
        }

        /// <summary>
        /// Resolves the token by display title and writes the internal name and type string. These
        /// become FieldRef Name and Value Type in the XML.
        /// </summary>
        private void ConvertField(FieldToken token)
        {
            if (!_convertTable.ContainsKey(token.Content))
                throw new Exception("There's no field named '" + token.Content + "' in the list.");
            SPField f = _convertTable[token.Content];
            token.InertalName = f.InternalName;
            token.FieldType = f.TypeAsString;
        }

        /// <summary>
        /// Used for condition operands, whose left token is a plain QueryToken. It returns a
        /// converted FieldToken copy and leaves the original unchanged.
        /// </summary>
        private FieldToken ConvertField(QueryToken token)
        {
            FieldToken t = new FieldToken(token);
            ConvertField(t);
            return t;
        }

        # endregion

        # region 获取XML

        /// <summary>
        /// Transform from infix expression to suffix expression
        /// </summary>
        /// <returns></returns>
        private List<QueryToken> GetSuffixExpr()
        {
            // Operator-precedence conversion using two tables: lefts is a token's priority while
            // it is on the stack, and rights is its priority when it arrives. Stacked tokens move
            // to the output while their left priority exceeds the arriving token's right priority.
            // And (5 stacked, 4 arriving) outranks Or (3, 2), and an equal operator pops its twin,
            // which groups left to right.
            Dictionary<QueryTokenType, int> lefts = new Dictionary<QueryTokenType, int>();
            Dictionary<QueryTokenType, int> rights = new Dictionary<QueryTokenType, int>();
            // A Null token acts as a sentinel with priority 0 on both sides, so nothing is ever
            // popped below it.
            lefts.Add(QueryTokenType.Null, 0);
            rights.Add(QueryTokenType.Null, 0);
            // An opening parenthesis arrives at 6, so it never pops anything, but it sits at 1, so
            // operators pushed after it stay above it until the matching ) pops down to it.
            lefts.Add(QueryTokenType.LeftParen, 1);
            rights.Add(QueryTokenType.LeftParen, 6);
            lefts.Add(QueryTokenType.RightParen, 6);
            rights.Add(QueryTokenType.RightParen, 1);
            lefts.Add(QueryTokenType.And, 5);
            rights.Add(QueryTokenType.And, 4);
            lefts.Add(QueryTokenType.Or, 3);
            rights.Add(QueryTokenType.Or, 2);
 
            Stack<QueryToken> stack = new Stack<QueryToken>();
            QueryToken nullToken = new QueryToken();
            nullToken.Type = QueryTokenType.Null;
            stack.Push(nullToken);
            List<QueryToken> suffix = new List<QueryToken>();
            // The same sentinel ends the input, so reaching it flushes every remaining operator to
            // the output.
            _exprFields.Add(nullToken);
            QueryToken token = null;

            // For example, A OR B AND C gives A B C And Or, and (A OR B) AND C gives A B Or C And.
            // With no conditions the input is just the sentinel, and the result is empty.
            foreach (QueryToken t in _exprFields)
            {
                if (t.Type == QueryTokenType.Expr)
                {
                    suffix.Add(t);
                }
                else if (t.Type == QueryTokenType.RightParen)
                {
                    // Pops operators to the output until the matching ( is reached. That ( is
                    // dropped along with the ) itself.
                    token = stack.Pop();
                    while (token.Type != QueryTokenType.LeftParen)
                    {
                        suffix.Add(token);
                        token = stack.Pop();
                    }
                }
                else
                {
                    // Tokens are popped one at a time. The last one popped does not outrank t, so
                    // it is pushed back before t goes on top.
                    token = stack.Pop();
                    while (lefts[token.Type] > rights[t.Type])
                    {
                        suffix.Add(token);
                        token = stack.Pop();
                    }
                    stack.Push(token);
                    stack.Push(t);
                }
            }

            while(stack.Count > 2) suffix.Add(stack.Pop());
            // After the sentinel is processed, the stack holds only the two sentinels, which are
            // left out of the result.
            return suffix;
        }

        /// <summary>
        /// Get the XML string
        /// </summary>
        /// <returns></returns>
        private string GetQueryXml()
        {
            // The CAML is Where, then OrderBy, then GroupBy, and each part is written only when it
            // has content.
            StringBuilder sb = new StringBuilder();
            if (_exprFields.Count > 0)
            {
                sb.Append("<Where>");
                // Evaluates the postfix list with a stack. Comparisons are pushed; each And or Or
                // pops two, wraps them in an element named after the operator, and pushes the text
                // back as a Type Null ExprToken, which GetExprXml returns unchanged.
                Stack<ExprToken> stack = new Stack<ExprToken>();
                string op;
                foreach (QueryToken t in _exprFields)
                {
                    if (t is ExprToken)
                    {
                        stack.Push(t as ExprToken);
                    }
                    else
                    {
                        op = "<" + t.Type.ToString() + ">";
                        // The right operand is on top, so popping right before left keeps the
                        // written order. For example, A B And becomes <And> followed by A's XML
                        // and B's XML, then </And>.
                        ExprToken right = stack.Pop();
                        ExprToken left = stack.Pop();
                        op += GetExprXml(left);
                        op += GetExprXml(right);
                        op = op + "</" + t.Type.ToString() + ">";
                        ExprToken newToken = new ExprToken();
                        newToken.Type = QueryTokenType.Null;
                        newToken.Content = op;
                        stack.Push(newToken);
                    }
                }
                // One item remains: either a single comparison or the outermost And/Or.
                sb.Append(GetExprXml(stack.Pop()));
                sb.Append("</Where>");
            }
            if (_orderFields.Count > 0)
            {
                sb.Append("<OrderBy>");
                foreach (OrderFieldToken orderField in _orderFields)
                {
                    // Ascending is written only for descending fields; for example, [Modified]
                    // DESC gives Ascending='FALSE'.
                    sb.Append("<FieldRef Name='" + orderField.InertalName + "' ");
                    if (!orderField.bAsc)
                    {
                        sb.Append("Ascending='FALSE' ");
                    }
                    sb.Append("/>");
                }
                sb.Append("</OrderBy>");
            }
            if (_groupFields.Count > 0)
            {
                sb.Append("<GroupBy>");
                foreach (FieldToken groupField in _groupFields)
                {
                    sb.Append("<FieldRef Name='" + groupField.InertalName + "' />");
                }
                sb.Append("</GroupBy>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Get the XML of an expression.
        /// </summary>
        /// <param name="expr"></param>
        /// <returns></returns>
        private string GetExprXml(ExprToken expr)
        {
            // Type Null marks an And/Or result that GetQueryXml has already built.
            if (expr.Type == QueryTokenType.Null)
                return expr.Content;
            StringBuilder sb = new StringBuilder();
            // ME compares the field, with the operator written, against the current user's ID.
            if (expr.RightToken != null && expr.RightToken.Type == QueryTokenType.Me)
            {
                // For ME the Value Type is Integer and holds UserID, whatever the field's own
                // type. The operator is written as given, so CONTAINS ME gives a Contains element.
                sb.Append("<" + expr.OptType.ToString() + "><FieldRef Name='" + (expr.LeftToken as FieldToken).InertalName + "'/>");
                sb.Append("<Value Type='Integer'><UserID Type='Integer' /></Value></" + expr.OptType.ToString() + ">");
                return sb.ToString();
            }
            // OptType enum names (Eq, Neq, Lt, Leq, Gt, Geq, Contains, BeginsWith, IsNull,
            // IsNotNull) are written directly as the element name.
            sb.Append("<" + expr.OptType.ToString() + ">");
            sb.Append("<FieldRef Name='" + (expr.LeftToken as FieldToken).InertalName + "'/>");
            // IsNull and IsNotNull have no right operand and so no Value element.
            if (expr.RightToken != null)
            {
                // The Value type comes from the left field's TypeAsString, not from the literal.
                // For example, [Due] > TODAY on a DateTime field gives a Gt element with the
                // field's internal name and <Value Type='DateTime'><Today/></Value>.
                sb.Append("<Value Type='" + (expr.LeftToken as FieldToken).FieldType + "'>");
                if (expr.RightToken.Type == QueryTokenType.Now || expr.RightToken.Type == QueryTokenType.Today)
                {
                    sb.Append("<" + expr.RightToken.Type.ToString() + "/>");
                }
                else
                {
                    // Strings and numbers are written as their raw text with XML special
                    // characters escaped, so a number keeps the text as typed.
                    sb.Append(System.Security.SecurityElement.Escape(expr.RightToken.Content));
                }
                sb.Append("</Value>");
            }
            sb.Append("</" + expr.OptType.ToString() + ">");
            return sb.ToString();
        }

        /// <summary>
        /// Get view fields XML
        /// </summary>
        /// <returns></returns>
        private string GetViewFieldsXml()
        {
            // SELECT * records no fields, so this returns null and GetQuery assigns null to
            // ViewFields.
            if (_viewFields.Count == 0)
                return null;
            StringBuilder sb = new StringBuilder();
            foreach (FieldToken token in _viewFields)
            {
                sb.Append("<FieldRef Name='" + token.InertalName + "'/>");
            }
            return sb.ToString();
        }
        # endregion

        # region 扫描表达式

        /// <summary>
        /// 跳过空白
        /// </summary>
        private void JumpSpaces(ref int pos)
        {
            while (pos < _queryString.Length && " \t\r\n".IndexOf(_queryString[pos]) > -1) pos++;
        }

        /// <summary>
        /// 获取令牌
        /// </summary>
        /// <returns></returns>
        private QueryToken GetToken(ref int pos)
        {
            // Reads one token starting at pos, which must point at a non-space character, and
            // leaves pos just after the token. The first character decides the kind of token.
            QueryToken t = new QueryToken();
            char ch = _queryString[pos];

            if (ch == ',')
            {
                t.Content = ",";
                t.Type = QueryTokenType.Comma;
                pos++;
            }
            else if (ch == '*')
            {
                t.Content = "*";
                t.Type = QueryTokenType.WildStar;
                pos++;
            }
            else if (ch == '(')
            {
                t.Content = "(";
                t.Type = QueryTokenType.LeftParen;
                pos++;
            }
            else if (ch == ')')
            {
                t.Content = ")";
                t.Type = QueryTokenType.RightParen;
                pos++;
            }
            else if (ch == '=')
            {
                t.Content = "=";
                t.Type = QueryTokenType.Eq;
                pos++;
            }
            else if (ch == '!')
            {
                // A lone ! is rejected; only != is an operator.
                if (pos == _queryString.Length - 1 || _queryString[pos + 1] != '=')
                {
                    throw new Exception("Invalid operator '!'");
                }
                t.Content = "!=";
                t.Type = QueryTokenType.Neq;
                pos += 2;
            }
            else if (ch == '>')
            {
                // This check keeps the peek at pos + 1 in range, so a > as the very last character
                // of the text throws.
                if (pos == _queryString.Length - 1)
                {
                    throw new Exception("Invalid end");
                }
                if (_queryString[pos + 1] == '=')
                {
                    t.Content = ">=";
                    t.Type = QueryTokenType.Geq;
                    pos += 2;
                }
                else
                {
                    t.Content = ">";
                    t.Type = QueryTokenType.Gt;
                    pos++;
                }
            }
            else if (ch == '<')
            {
                if (pos == _queryString.Length - 1)
                {
                    throw new Exception("Invalid end");
                }
                if (_queryString[pos + 1] == '=')
                {
                    t.Content = "<=";
                    t.Type = QueryTokenType.Leq;
                    pos += 2;
                }
                else if (_queryString[pos + 1] == '>')
                {
                    t.Content = "<>";
                    t.Type = QueryTokenType.Neq;
                    pos += 2;
                }
                else
                {
                    t.Content = "<";
                    t.Type = QueryTokenType.Lt;
                    pos ++;
                }
            }
            else if (ch == '"' || ch == '\'')
            {
                // A string ends at the next quote of the same kind, with no escape. A double quote
                // may appear inside single quotes, but the opening kind cannot. pos moves past the
                // closing quote.
                int next = _queryString.IndexOf(ch, pos + 1);
                if (next == -1) throw new Exception("A '" + ch + "' was expected.");
                t.Content = _queryString.Substring(pos + 1, next - pos - 1);
                t.Type = QueryTokenType.String;
                pos = next + 1;
            }
            else if (ch == '[')
            {
                // Brackets allow names with spaces and keyword names: [Order] is a Field, not the
                // ORDER keyword. The content runs to the first ], so a name cannot contain ].
                int next = _queryString.IndexOf(']', pos + 1);
                if (next == -1) throw new Exception("A ']' was expected.");
                t.Content = _queryString.Substring(pos + 1, next - pos - 1);
                t.Type = QueryTokenType.Field;
                pos = next + 1;
            }
            else if (ch == '-' || ch == '.' || (ch >= '0' && ch <= '9'))
            {
                // A minus sign is accepted only as the first character; the rest is digits and
                // dots, checked with double.Parse under the invariant culture. For example, -1.5
                // passes, while a lone - or 1.2.3 throws Invalid number.
                int next = pos + 1;
                while (next < _queryString.Length && 
                    (_queryString[next] == '.' || (_queryString[next] >= '0' && _queryString[next] <= '9'))) next++;
                t.Content = _queryString.Substring(pos, next - pos);
                t.Type = QueryTokenType.Number;
                try
                {
                    double.Parse(t.Content, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    throw new Exception("Invalid number");
                }
                pos = next;
            }
            else
            {
                // Other runs end at whitespace or at any of , ( ) ! = < >, so [A]=1 and Title=1
                // split at the equals sign, while a word may still contain * or quotes.
                int next = pos + 1;
                while (next < _queryString.Length && " \t\r\n,()!=<>".IndexOf(_queryString[next]) == -1) next++;
                t.Content = _queryString.Substring(pos, next - pos);
                // Keywords match regardless of case. Any other word becomes a Field, which is how
                // an unbracketed list or field name is read.
                switch (t.Content.ToUpperInvariant())
                {
                    case "SELECT":
                        t.Type = QueryTokenType.Select;
                        break;
                    case "FROM":
                        t.Type = QueryTokenType.From;
                        break;
                    case "WHERE":
                        t.Type = QueryTokenType.Where;
                        break;
                    case "ORDER":
                        t.Type = QueryTokenType.Order;
                        break;
                    case "GROUP":
                        t.Type = QueryTokenType.Group;
                        break;
                    case "BY":
                        t.Type = QueryTokenType.By;
                        break;
                    case "IS":
                        t.Type = QueryTokenType.Is;
                        break;
                    case "NOT":
                        t.Type = QueryTokenType.Not;
                        break;
                    case "NULL":
                        t.Type = QueryTokenType.Null;
                        break;
                    case "CONTAINS":
                        t.Type = QueryTokenType.Contains;
                        break;
                    case "BEGINSWITH":
                        t.Type = QueryTokenType.BeginsWith;
                        break;
                    case "AND":
                        t.Type = QueryTokenType.And;
                        break;
                    case "OR":
                        t.Type = QueryTokenType.Or;
                        break;
                    case "NOW":
                        t.Type = QueryTokenType.Now;
                        break;
                    case "ME":
                        t.Type = QueryTokenType.Me;
                        break;
                    case "ASC":
                        t.Type = QueryTokenType.Asc;
                        break;
                    case "DESC":
                        t.Type = QueryTokenType.Desc;
                        break;
                    case "TODAY":
                        t.Type = QueryTokenType.Today;
                        break;
                    default:
                        t.Type = QueryTokenType.Field;
                        break;
                }
                pos = next;
            }
            return t;
        }

        /// <summary>
        /// Internal for test
        /// </summary>
        internal void Test()
        {
            // Prints the parsed state after construction. Conditions appear in postfix order, and
            // And/Or are shown by their raw text.
            Console.WriteLine("View Fields:");
            Console.WriteLine("------------------------------");
            foreach (FieldToken token in _viewFields)
            {
                Console.WriteLine(token.Content);
            }
            Console.WriteLine();
            Console.WriteLine("Order By:");
            Console.WriteLine("------------------------------");
            foreach (OrderFieldToken token in _orderFields)
            {
                Console.WriteLine(token.Content + "(" + token.bAsc + ")");
            }
            Console.WriteLine();
            Console.WriteLine("Group By:");
            Console.WriteLine("------------------------------");
            foreach (FieldToken token in _groupFields)
            {
                Console.WriteLine(token.Content);
            }
            Console.WriteLine();
            Console.WriteLine("Expr:" + _exprFields.Count);
            Console.WriteLine("------------------------------");
            foreach (QueryToken token in _exprFields)
            {
                if (token is ExprToken)
                {
                    ExprToken expr = token as ExprToken;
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
                    Console.WriteLine(token.Content);
                }
            }
        }
        # endregion

        /// <summary>
        /// Parser sections used by AnalyseQuery; each section decides which branch handles the next
        /// token.
        /// </summary>
        enum AnalyseStatus
        {
            Start,
            ViewFields,
            FromList,
            QueryExpr,
            Order,
            Group
        }
    }
}
