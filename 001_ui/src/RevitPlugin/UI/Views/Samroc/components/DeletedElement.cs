/*
 * Filter predicates over CalvefenMainRow: each single-status class matches rows whose current
 * status equals one Status value. The generic And and Or classes join any two predicates for the
 * same item type into one, and they can be nested to build compound filters.
 */
using DataStructure.Calvefen;
using RevitPlugin.UI.Views.Samroc.helpers;

namespace RevitPlugin.UI.Views.Samroc.components
{
	public class DeletedElementSpecs : ISamrocFilterStrategy<CalvefenMainRow>
	{
		/// <summary>
		/// A null item or null StatusCurrent yields false instead of throwing.
		/// </summary>
		public bool IsSatified(CalvefenMainRow item)
		{
			return item?.StatusCurrent?.Value == Status.Deleted;
		}
	}

	public class UnresolvedElementSpecs : ISamrocFilterStrategy<CalvefenMainRow>
    {
        /// <summary>
        /// Expects both item and StatusCurrent to be non-null, as do the other single-status
        /// predicates below.
        /// </summary>
        public bool IsSatified(CalvefenMainRow item)
        {
            return item.StatusCurrent.Value == Status.UnResolved;
        }
    }

    public class NewClashElementSpecs : ISamrocFilterStrategy<CalvefenMainRow>
    {
        public bool IsSatified(CalvefenMainRow item)
        {
            return item.StatusCurrent.Value == Status.NewClash;
        }
    }

    public class ResolvedElementSpecs : ISamrocFilterStrategy<CalvefenMainRow>
    {
        public bool IsSatified(CalvefenMainRow item)
        {
            return item.StatusCurrent.Value == Status.Resolved;
        }
    }

    public class ApprovedElementSpecs : ISamrocFilterStrategy<CalvefenMainRow>
    {
        public bool IsSatified(CalvefenMainRow item)
        {
            return item.StatusCurrent.Value == Status.Approved;
        }
    }
    public class ManualElementSpecs : ISamrocFilterStrategy<CalvefenMainRow>
    {
        public bool IsSatified(CalvefenMainRow item)
        {
            return item.StatusCurrent.Value == Status.Manual;
        }
    }

    /// <summary>
    /// Both wrapped predicates must be non-null. Because &amp;&amp; short-circuits, _second is not
    /// evaluated for an item that _first rejects.
    /// </summary>
    public class AndSpecification<T> : ISamrocFilterStrategy<T>
    {
        private ISamrocFilterStrategy<T> _first;
        private ISamrocFilterStrategy<T> _second;

        public AndSpecification(ISamrocFilterStrategy<T> first, ISamrocFilterStrategy<T> second)
        {
            _first = first;
            _second = second;
        }

        public bool IsSatified(T item)
        {
            return _first.IsSatified(item) && _second.IsSatified(item);
        }
    }
    /// <summary>
    /// Because || short-circuits, _second is evaluated only for items that _first rejects.
    /// </summary>
    public class OrSpecification<T> : ISamrocFilterStrategy<T>
    {
        private ISamrocFilterStrategy<T> _first;
        private ISamrocFilterStrategy<T> _second;

        public OrSpecification(ISamrocFilterStrategy<T> first, ISamrocFilterStrategy<T> second)
        {
            _first = first;
            _second = second;
        }

        public bool IsSatified(T item)
        {
            return _first.IsSatified(item) || _second.IsSatified(item);
        }
    }
}
