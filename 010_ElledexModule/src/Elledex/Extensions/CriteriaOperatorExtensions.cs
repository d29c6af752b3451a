using DevExpress.Data.Filtering;

namespace Elledex.Extensions;

/// <summary>
/// Helpers on parsed criteria.
/// </summary>
public static class CriteriaOperatorExtensions
{
    /// <summary>
    /// The properties of the criteria's own object that the criteria refers to, in order of
    /// appearance (duplicates included). For a collection aggregate ("[Items][...]") only the
    /// collection property counts, since its condition refers to the collection's elements; a
    /// free join ("[&lt;Type&gt;][...]") refers to other objects and adds nothing.
    /// </summary>
    public static IEnumerable<OperandProperty> GetCriteriaOperandProperties(this CriteriaOperator criteria)
    {
        var result = new List<OperandProperty>();
        Collect(criteria, result);
        return result;
    }

    private static void Collect(CriteriaOperator criteria, List<OperandProperty> result)
    {
        switch (criteria)
        {
            case null:
                return;
            case OperandProperty property:
                result.Add(property);
                return;
            case BinaryOperator binary:
                Collect(binary.LeftOperand, result);
                Collect(binary.RightOperand, result);
                return;
            case GroupOperator group:
                foreach (CriteriaOperator operand in group.Operands) Collect(operand, result);
                return;
            case InOperator inOperator:
                Collect(inOperator.LeftOperand, result);
                foreach (CriteriaOperator operand in inOperator.Operands) Collect(operand, result);
                return;
            case UnaryOperator unary:
                Collect(unary.Operand, result);
                return;
            case BetweenOperator between:
                Collect(between.TestExpression, result);
                Collect(between.BeginExpression, result);
                Collect(between.EndExpression, result);
                return;
            case FunctionOperator function:
                foreach (CriteriaOperator operand in function.Operands) Collect(operand, result);
                return;
            case AggregateOperand aggregate:
                if (aggregate.CollectionProperty is not null) result.Add(aggregate.CollectionProperty);
                return;
        }
    }
}
