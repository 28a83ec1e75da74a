using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ElleLix.Historian.Models
{
    /// <summary>
    /// The kinds of data a subscription delivers.
    /// </summary>
    public enum DataSubscriptionType
    {
        /// <summary>Changes of values.</summary>
        ValueChange
    }

    /// <summary>
    /// A tenant's subscription to data delivered to an endpoint.
    /// </summary>
    public class DataSubscription
    {
        /// <summary>Gets or sets the id (deterministic from name and tenant).</summary>
        public Guid Id { get; set; }

        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the id of the tenant.</summary>
        public Guid TenantId { get; set; }

        /// <summary>Gets or sets the endpoint data is delivered to.</summary>
        public string Endpoint { get; set; }

        /// <summary>Gets or sets the kind of data delivered.</summary>
        public DataSubscriptionType DataType { get; set; }

        /// <summary>Gets or sets the filter of the data delivered.</summary>
        public string Filter { get; set; }

        /// <summary>Gets or sets a value indicating whether the subscription is disabled.</summary>
        public bool Disabled { get; set; }

        /// <summary>Gets or sets a value indicating whether data is delivered in order.</summary>
        public bool OrderedDelivery { get; set; }
    }
}

namespace ElleLix.Historian.Models.DataSubscriptionManagement
{
    /// <summary>
    /// A query of a tenant's data subscriptions.
    /// </summary>
    public class DataSubscriptionQueryParameter
    {
        /// <summary>Gets or sets the id of the tenant.</summary>
        public string TenantId { get; set; }

        /// <summary>Gets or sets the token that cancels the query.</summary>
        public CancellationToken SubscriptionCancellationToken { get; set; }
    }

    /// <summary>
    /// Makes name-based GUIDs (RFC 4122 version 5): the same name always gives the same GUID.
    /// </summary>
    public static class DeterministicGuid
    {
        /// <summary>
        /// The namespace of the names (in RFC 4122 byte order).
        /// </summary>
        private static readonly byte[] NamespaceBytes = ToNetworkOrder(new Guid("4c1b2a9e-6f3d-4f0e-9b7a-2d5c8e1f3a60").ToByteArray());

        /// <summary>
        /// Generates the GUID of a name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The GUID of the name.</returns>
        public static Guid Generate(string name)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] data = new byte[NamespaceBytes.Length + nameBytes.Length];
            Buffer.BlockCopy(NamespaceBytes, 0, data, 0, NamespaceBytes.Length);
            Buffer.BlockCopy(nameBytes, 0, data, NamespaceBytes.Length, nameBytes.Length);

            byte[] hash;
            using (SHA1 sha1 = SHA1.Create())
            {
                hash = sha1.ComputeHash(data);
            }

            byte[] guid = new byte[16];
            Array.Copy(hash, guid, 16);
            guid[6] = (byte)((guid[6] & 0x0F) | 0x50);
            guid[8] = (byte)((guid[8] & 0x3F) | 0x80);
            return new Guid(ToNetworkOrder(guid));
        }

        /// <summary>
        /// Swaps the first three fields of a GUID's bytes between .NET and RFC 4122 (network) order.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <returns>The bytes in the other order.</returns>
        private static byte[] ToNetworkOrder(byte[] bytes)
        {
            byte[] swapped = (byte[])bytes.Clone();
            Array.Reverse(swapped, 0, 4);
            Array.Reverse(swapped, 4, 2);
            Array.Reverse(swapped, 6, 2);
            return swapped;
        }
    }
}
