/*
 * Represents one card of a user as a type byte and a data string. Two cards are equal when the
 * types match and the data match ignoring case, with null data read as empty.
 */
using System;

namespace TorvinixDeviceSyncer.Models
{
    public class UserCard
    {
        public byte CardType { get; set; }

        /// <summary>The 32 bytes of card data in hexadecimal.</summary>
        public string CardData { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var userCard = (UserCard)obj;

            return this.CardType == userCard.CardType &&
                string.Equals(this.CardData ?? string.Empty, userCard.CardData ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Upper-casing pairs with the OrdinalIgnoreCase comparison in Equals, so "ab12" and
            // "AB12" hash alike, as equal cards must.
            return this.CardType.GetHashCode() ^ (this.CardData ?? string.Empty).ToUpperInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return $"Card Type: {this.CardType}, Card Data: {this.CardData}";
        }
    }
}
