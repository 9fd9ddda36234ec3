/*
 * Wraps a required, non-null item with a selected flag whose changes go through the base class Set
 * helper, so a list of choices can track which entries are checked.
 */
using System;
using Weegbaas.Shared.Models;

namespace DorbeVel.Client.Models
{
    public class SelectOption<T> : ModelBase where T : class
    {

        // props
        private bool selected;

        public T Item { get; }


        public bool Selected
        {
            get => selected;
            set => Set(ref selected, value);
        }


        // construction
        public SelectOption(T item, bool selected = false)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
            Selected = selected;
        }

    }
}
