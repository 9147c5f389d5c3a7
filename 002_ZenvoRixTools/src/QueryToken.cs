/*
 * Token types and token classes shared by the query parser. A plain token carries its text and
 * type, field tokens add the resolved internal name and field type, order tokens add a sort
 * direction, and expression tokens hold one comparison.
 */
using System;

namespace ZenvoRix.Tools
{
	internal enum QueryTokenType
	{
		Select,
		From,
		Where,
		Order,
		Group,
		By,
		Is,
		Not,
		Null,
		Eq,
		Leq,
		Geq,
		Gt,
		Lt,
		Neq,
		Contains,
		BeginsWith,
		IsNull,
		IsNotNull,
		And,
		Or,
		LeftParen,
		RightParen,
		Comma,
		WildStar,
		Number,
		String,
		Field,
		Now,
		Today,
		Me,
		Asc,
		Desc,
		/// <summary>
		/// Marks an ExprToken; operator member names are also written as CAML element names.
		/// </summary>
		Expr,
	}

	internal class QueryToken
	{
		public string Content;
		public QueryTokenType Type;
	}

	internal class FieldToken : QueryToken
	{
		public string InertalName = null;

		public string FieldType = null;

		public FieldToken()
		{
		}

		public FieldToken(QueryToken token)
		{
			this.Content = token.Content;
			this.Type = token.Type;
		}
	}

	internal class OrderFieldToken : FieldToken
	{
		public bool Ascending;

		public OrderFieldToken()
		{
		}

		public OrderFieldToken(QueryToken token)
		{
			this.Content = token.Content;
			this.Type = token.Type;
			this.Ascending = true;
		}
	}

	internal class ExprToken : QueryToken
	{
		public QueryToken LeftToken = null;

		public QueryToken RightToken = null;

		/// <summary>
		/// Stays Null until an operator or IS NULL sets it.
		/// </summary>
		public QueryTokenType OptType = QueryTokenType.Null;

		public ExprToken()
		{
			this.Type = QueryTokenType.Expr;
		}
	}
}
