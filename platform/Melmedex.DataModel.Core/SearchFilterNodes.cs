using System.Collections;
using System.Linq;
using Melmedex.Tools.Common;

namespace Melmedex.DataModel.Core.SearchFilterNodes
{
    /// <summary>
    /// A node of a filter tree; Matches evaluates it on a plain object.
    /// </summary>
    public abstract class SearchFilterNode
    {
        public abstract bool Matches(object obj);
    }

    /// <summary>
    /// Matches when the value at the dotted Key path (through lists, any one value) equals Value.
    /// </summary>
    public class SearchFilterNodeValue : SearchFilterNode
    {
        public SearchFilterNodeValue(string key, object value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public object Value { get; set; }

        public override bool Matches(object obj)
        {
            return ReflectionUtils.GetNestedPropertiesValuesInList(obj, Key).Any(v => Equals(v, Value));
        }
    }

    public class SearchFilterNodeOperator : SearchFilterNode
    {
        public SearchFilterNodeOperator(OperatorType op, SearchFilterNode left, SearchFilterNode right)
        {
            Operator = op;
            Left = left;
            Right = right;
        }

        public OperatorType Operator { get; set; }
        public SearchFilterNode Left { get; set; }
        public SearchFilterNode Right { get; set; }

        public override bool Matches(object obj)
        {
            return Operator == OperatorType.And ? Left.Matches(obj) && Right.Matches(obj) : Left.Matches(obj) || Right.Matches(obj);
        }
    }

    /// <summary>
    /// Matches when any element of the list at ArrayPropertyName matches SearchFilter.
    /// </summary>
    public class SearchFilterNodeArrayMatch : SearchFilterNode
    {
        public SearchFilterNodeArrayMatch(string arrayPropertyName, SearchFilterNode searchFilter)
        {
            ArrayPropertyName = arrayPropertyName;
            SearchFilter = searchFilter;
        }

        public string ArrayPropertyName { get; set; }
        public SearchFilterNode SearchFilter { get; set; }

        public override bool Matches(object obj)
        {
            return ReflectionUtils.GetNestedPropertyValue(obj, ArrayPropertyName) is IEnumerable list
                && list.Cast<object>().Any(SearchFilter.Matches);
        }
    }
}
