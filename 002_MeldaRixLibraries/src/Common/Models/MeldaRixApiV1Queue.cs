/*
 * Plain data holder for a queue's id, name and operation; the parameterless constructor leaves all
 * three null, and the other sets them in one call.
 */
namespace MeldaRix.Libraries.Common.Models
{
    public class MeldaRixApiV1Queue
    {
        public MeldaRixApiV1Queue()
        {
        }

        public MeldaRixApiV1Queue(string id, string name, string operation)
        {
            Id = id;
            Name = name;
            Operation = operation;
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Operation { get; set; }
    }
}
