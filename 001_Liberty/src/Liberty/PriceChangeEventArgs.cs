using System;

namespace Liberty
{
    /// <summary>
    /// An event arguments class to pass details on prices that changed
    /// </summary>
    public class PriceChangeEventArgs : EventArgs
    {
        /// <summary>
        /// The item to which the price is ascribed
        /// </summary>
        public string Item;
        /// <summary>
        /// The new sale price of the item
        /// </summary>
        public double Price;
        /// <summary>
        /// The change made to the price 
        /// </summary>
        public double Change;
    }
}
