// Stand-in for DevExpress data helpers (DevExpress.Data, DevExpress.Data.Helpers, DevExpress.Data.Linq, DevExpress.Data.Linq.Helpers): only what Elledex calls.
using System;
using System.Linq;
using System.Linq.Expressions;
using DevExpress.Data.Filtering;

namespace DevExpress.Data
{
    public enum ColumnSortOrder { None, Ascending, Descending }

    public enum UnboundColumnType { Bound, Integer, Decimal, DateTime, String, Boolean, Object }

    public enum SummaryItemType { Sum, Min, Max, Count, Average, Custom, None }
}

namespace DevExpress.Data.Helpers
{
    /// <summary>Evaluates criteria against objects in memory.</summary>
    public static partial class CriteriaEvaluatorHelper
    {
        public static bool Fit(CriteriaOperator criteria, object target) => CriteriaOperator.Fit(criteria, target);
        public static object Evaluate(CriteriaOperator expression, object target) => ReferenceEquals(expression, null) ? null : expression.Evaluate(target);
    }
}

namespace DevExpress.Data.Linq
{
    /// <summary>Turns criteria into LINQ predicates over objects.</summary>
    public partial class CriteriaToExpressionConverter
    {
        public CriteriaToExpressionConverter() { }

        /// <summary>A predicate x => criteria fits x (evaluated in memory).</summary>
        public Expression<Func<T, bool>> ConvertToPredicate<T>(CriteriaOperator criteria)
            => x => CriteriaOperator.Fit(criteria, x);

        public LambdaExpression ConvertToPredicate(Type elementType, CriteriaOperator criteria)
        {
            var p = Expression.Parameter(elementType, "x");
            var fit = typeof(CriteriaOperator).GetMethod(nameof(CriteriaOperator.Fit));
            // The lambda only calls CriteriaOperator.Fit on each element, so the filter always
            // runs in memory. DevExpress's converter instead builds member-access expressions that
            // a query provider can translate, and a provider that translates to SQL cannot handle
            // this lambda.
            return Expression.Lambda(Expression.Call(fit, Expression.Constant(criteria, typeof(CriteriaOperator)), Expression.Convert(p, typeof(object))), p);
        }
    }
}

namespace DevExpress.Data.Linq.Helpers
{
    public static partial class CriteriaToQueryableExtender
    {
        /// <summary>Adds Where(criteria) to a query.</summary>
        public static IQueryable AppendWhere(this IQueryable queryable, CriteriaToExpressionConverter converter, CriteriaOperator criteria)
        {
            if (ReferenceEquals(criteria, null)) return queryable;
            var predicate = (converter ?? new CriteriaToExpressionConverter()).ConvertToPredicate(queryable.ElementType, criteria);
            var where = typeof(Queryable).GetMethods().First(m => m.Name == nameof(Queryable.Where) && m.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2)
                .MakeGenericMethod(queryable.ElementType);
            return queryable.Provider.CreateQuery(Expression.Call(where, queryable.Expression, Expression.Quote(predicate)));
        }
    }
}
