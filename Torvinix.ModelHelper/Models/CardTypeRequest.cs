/*
 * Request envelopes that pair an operationType string with either a CardConfig or a
 * SmartCardFormat payload.
 */
namespace Torvinix.ModelHelper.Models
{
    public class CardTypeRequest
    {
        public string operationType { get; set; }

        public CardConfig cardDetails { get; set; }
    }

    public class CardFormatRequest
    {
        public string operationType { get; set; }

        public SmartCardFormat smartCardFormat { get; set; }
    }
}
