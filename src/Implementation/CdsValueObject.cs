/*
 * Immutable record of one client's id, description and role, fixed once in the constructor.
 */
namespace Telbezo.Palplus.Scheduler.Implementation
{
    using System;

    internal class CdsValueObject
    {
        /// <summary>
        /// Rejects a null or empty client id and a null description; an empty description and any
        /// role, including null, are accepted.
        /// </summary>
        public CdsValueObject(string clientId, string description, string role)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentNullException("clientId");
            }

            if (description == null)
            {
                throw new ArgumentNullException("description");
            }

            this.Description = description;
            this.ClientId = clientId;
            this.Role = role;
        }

        public string Description { get; private set; }

        public string ClientId { get; private set; }

        public string Role { get; private set; }
    }
}
