using System;

namespace ZenvoRix.Tools
{
    /// <summary>
    /// Query Token Types.
    /// </summary>
    internal enum QueryTokenType
    {
        /// <summary>
        /// Select
        /// </summary>
        Select,

        /// <summary>
        /// From
        /// </summary>
        From,

        /// <summary>
        /// Where
        /// </summary>
        Where,

        /// <summary>
        /// Order
        /// </summary>
        Order,

        /// <summary>
        /// Group
        /// </summary>
        Group,

        /// <summary>
        /// By
        /// </summary>
        By,

        /// <summary>
        /// Is
        /// </summary>
        Is,

        /// <summary>
        /// Not
        /// </summary>
        Not,

        /// <summary>
        /// Null
        /// </summary>
        Null,

        /// <summary>
        /// =
        /// </summary>
        Eq,

        /// <summary>
        /// &lt;=
        /// </summary>
        Leq,

        /// <summary>
        /// &gt;=
        /// </summary>
        Geq,

        /// <summary>
        /// &gt;
        /// </summary>
        Gt,

        /// <summary>
        /// &lt;
        /// </summary>
        Lt,

        /// <summary>
        /// !=
        /// </summary>
        Neq,

        /// <summary>
        /// Contains
        /// </summary>
        Contains,

        /// <summary>
        /// BeginsWith
        /// </summary>
        BeginsWith,

        /// <summary>
        /// IsNull
        /// </summary>
        IsNull,

        /// <summary>
        /// IsNotNull
        /// </summary>
        IsNotNull,

        /// <summary>
        /// And
        /// </summary>
        And,

        /// <summary>
        /// Or
        /// </summary>
        Or,

        /// <summary>
        /// (
        /// </summary>
        LeftParen,

        /// <summary>
        /// )
        /// </summary>
        RightParen,

        /// <summary>
        /// ,
        /// </summary>
        Comma,

        /// <summary>
        /// *
        /// </summary>
        WildStar,

        /// <summary>
        /// Number
        /// </summary>
        Number,

        /// <summary>
        /// String
        /// </summary>
        String,

        /// <summary>
        /// Field
        /// </summary>
        Field,

        /// <summary>
        /// [Now]
        /// </summary>
        Now,

        /// <summary>
        /// [Today]
        /// </summary>
        Today,

        /// <summary>
        /// [Me]
        /// </summary>
        Me,

        /// <summary>
        /// Asc
        /// </summary>
        Asc,

        /// <summary>
        /// Desc
        /// </summary>
        Desc,

        /// <summary>
        /// Expr
        /// </summary>
        Expr
    }

    /// <summary>
    /// Token class.
    /// </summary>
    internal class QueryToken
    {
        /// <summary>
        /// Token content.
        /// </summary>
        public string Content;

        /// <summary>
        /// Token type.
        /// </summary>
        public QueryTokenType Type;
    }

    /// <summary>
    /// Field token class.
    /// </summary>
    internal class FieldToken : QueryToken
    {
        /// <summary>
        /// Internal name of the field.
        /// </summary>
        public string InertalName;
        /// <summary>
        /// Type name of the field.
        /// </summary>
        public string FieldType;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public FieldToken()
        {

        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="token"></param>
        public FieldToken(QueryToken token)
        {
            // Only the text and token type are copied; InertalName and FieldType stay null until
            // ConvertField fills them from the list's fields.
            Content = token.Content;
            Type = token.Type;
        }
    }

    /// <summary>
    /// Order field token class.
    /// </summary>
    internal class OrderFieldToken : FieldToken
    {
        /// <summary>
        /// Ascending or decending.
        /// </summary>
        public bool bAsc;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public OrderFieldToken()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="token"></param>
        public OrderFieldToken(QueryToken token)
        {
            // Order fields default to ascending; AnalyseQuery clears bAsc only when a DESC keyword
            // follows the field.
            Content = token.Content;
            Type = token.Type;
            // ASC is accepted by the parser but never changes this value, so the ascending default
            // must stay true here.
            bAsc = true;
        }
    }

    /// <summary>
    /// Expression token class.
    /// </summary>
    internal class ExprToken : QueryToken
    {
        /// <summary>
        /// Left token.
        /// </summary>
        public QueryToken LeftToken;
        /// <summary>
        /// Comparing opetator.
        /// </summary>
        public QueryTokenType OptType = QueryTokenType.Null;
        /// <summary>
        /// Right token.
        /// </summary>
        public QueryToken RightToken;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ExprToken()
        {
            // Marks the token as a comparison leaf. GetQueryXml later reuses ExprToken with Type
            // set to Null to hold already-built XML, and GetExprXml returns that Content
            // unchanged.
            Type = QueryTokenType.Expr;
        }
    }
}
