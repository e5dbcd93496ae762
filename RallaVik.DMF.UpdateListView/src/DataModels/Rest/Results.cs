/*
 * Wraps a REST collection as a results list plus a __next value; results is never null, because
 * both its getter and its setter replace null with an empty list.
 */
using System.Collections.Generic;
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class Results<T>
    {
        protected List<T> _results = new List<T>();

        public List<T> results
        {
            get => _results ?? (_results = new List<T>());
            set => _results = value ?? new List<T>();
        }
        public string __next { get; set; }

    }
}
