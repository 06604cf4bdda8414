// Stand-in for the EWS Managed API and an Exchange mailbox, kept in a folder: views, result pages
// and search filters, applied to each mail of a folder.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum LogicalOperator { And, Or }

    public class FolderView
    {
        public FolderView(int pageSize) { }

        public PropertySet PropertySet { get; set; }
    }

    public class ItemView
    {
        public ItemView(int pageSize)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; }
        public int Offset { get; set; }
    }

    public class FindFoldersResults : Collection<Folder>
    {
        internal FindFoldersResults(IList<Folder> folders) : base(folders) { }

        public Collection<Folder> Folders => this;
    }

    public class FindItemsResults<T> : Collection<T>
    {
        internal FindItemsResults(IList<T> items, bool moreAvailable, int nextPageOffset) : base(items)
        {
            MoreAvailable = moreAvailable;
            NextPageOffset = nextPageOffset;
        }

        public bool MoreAvailable { get; }
        public int? NextPageOffset { get; }
    }

    public abstract class SearchFilter
    {
        internal abstract bool matches(Item item);

        public class Exists : SearchFilter
        {
            private readonly PropertyDefinitionBase def;

            public Exists(PropertyDefinitionBase propertyDefinition)
            {
                def = propertyDefinition;
            }

            internal override bool matches(Item item) => item.getValue(def) != null;
        }

        public class Not : SearchFilter
        {
            private readonly SearchFilter filter;

            public Not(SearchFilter searchFilter)
            {
                filter = searchFilter;
            }

            internal override bool matches(Item item) => !filter.matches(item);
        }

        /// <summary>
        /// Compares a mail's value with the given one; a mail without the value never matches.
        /// </summary>
        public abstract class RelationalFilter : SearchFilter
        {
            private readonly PropertyDefinitionBase def;
            private readonly object value;
            private readonly int sign;

            internal RelationalFilter(PropertyDefinitionBase propertyDefinition, object value, int sign)
            {
                def = propertyDefinition;
                this.value = value;
                this.sign = sign;
            }

            internal override bool matches(Item item)
            {
                object actual = item.getValue(def);
                return actual != null && sign * Comparer.Default.Compare(actual, value) >= 0;
            }
        }

        public class IsGreaterThanOrEqualTo : RelationalFilter
        {
            public IsGreaterThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value, 1) { }
        }

        public class IsLessThanOrEqualTo : RelationalFilter
        {
            public IsLessThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value, -1) { }
        }

        public class SearchFilterCollection : SearchFilter
        {
            private readonly LogicalOperator logicalOperator;
            private readonly List<SearchFilter> filters = new List<SearchFilter>();

            public SearchFilterCollection(LogicalOperator logicalOperator)
            {
                this.logicalOperator = logicalOperator;
            }

            public void Add(SearchFilter searchFilter)
            {
                filters.Add(searchFilter);
            }

            internal override bool matches(Item item)
            {
                return logicalOperator == LogicalOperator.And ? filters.All(f => f.matches(item)) : filters.Any(f => f.matches(item));
            }
        }
    }
}
