using System;
using Melmedex.DataModel.Core.SearchFilterNodes;

namespace Melmedex.DataModel.Core
{
    public enum OperatorType
    {
        And,
        Or
    }

    /// <summary>
    /// A filter tree over objects of FilterOnType; a null tree matches everything.
    /// </summary>
    public class SearchFilter
    {
        public SearchFilter(Type filterOnType, SearchFilterNode tree)
        {
            FilterOnType = filterOnType;
            Tree = tree;
        }

        public Type FilterOnType { get; set; }

        public SearchFilterNode Tree { get; set; }
    }
}
