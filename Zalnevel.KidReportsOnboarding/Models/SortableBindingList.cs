/*
 * When a bound grid asks to sort by a column, ApplySortCore reorders the wrapped items in place
 * and records what the Core overrides report. It then raises a single Reset so the grid redraws.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Zalnevel.KidReportsOnboarding.Models
{
    /// <summary>
    /// A binding list that a grid can sort by any property of T.
    /// </summary>
    public class SortableBindingList<T> : BindingList<T>
    {
        private bool isSorted;
        private PropertyDescriptor sortProperty;
        private ListSortDirection sortDirection;

        /// <summary>
        /// BindingList wraps the given list rather than copying it, so sorting also reorders the
        /// caller's list.
        /// </summary>
        public SortableBindingList(IList<T> list) : base(list)
        {
        }

        protected override bool SupportsSortingCore => true;
        protected override bool IsSortedCore => isSorted;
        protected override PropertyDescriptor SortPropertyCore => sortProperty;
        protected override ListSortDirection SortDirectionCore => sortDirection;

        protected override void ApplySortCore(PropertyDescriptor property, ListSortDirection direction)
        {
            // OrderBy is stable, so equal values keep their order. Values are compared through
            // IComparable, with nulls first, and a property type without IComparable throws. For a
            // bool column sorted ascending, false rows come before true.
            var sorted = direction == ListSortDirection.Ascending
                ? Items.OrderBy(item => property.GetValue(item), Comparer<object>.Default).ToList()
                : Items.OrderByDescending(item => property.GetValue(item), Comparer<object>.Default).ToList();

            // Writing to Items directly raises no event per item; the Reset below informs the grid
            // instead.
            Items.Clear();
            foreach (var item in sorted)
            {
                Items.Add(item);
            }

            sortProperty = property;
            sortDirection = direction;
            isSorted = true;
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        /// <summary>
        /// The items keep their sorted order; only the sort state is dropped.
        /// </summary>
        protected override void RemoveSortCore()
        {
            isSorted = false;
            sortProperty = null;
        }
    }
}
