/*
 * Caches one XmlSerializer per type in a thread-shared dictionary and adds a small inline schema
 * for the API namespace to a caller's schema set. ApplyXmlSchemaSet looks for a complex type the
 * inline schema defines and adds the schema only when that type is absent, so repeated calls on
 * the same set add it once.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telbezo.Palplus.Base
{
    /// <summary>
    /// Shared XML serializers and the API schema.
    /// </summary>
    public static class XmlSerialization
    {
        /// <summary>Namespace of the API schema.</summary>
        public const string ApiNamespace = "http://vendor.example/pal3/api/v1/";

        /// <summary>
        /// Declares only the complex type ActionBlockTimingInformationReferenceDataType with two
        /// required int attributes; ApplyXmlSchemaSet uses that type's name as the marker that the
        /// schema is already present.
        /// </summary>
        private const string ApiSchema =
            "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='" + ApiNamespace + "' elementFormDefault='qualified'>" +
            "<xs:complexType name='ActionBlockTimingInformationReferenceDataType'>" +
            "<xs:attribute name='id' type='xs:int' use='required'/>" +
            "<xs:attribute name='referenceId' type='xs:int' use='required'/>" +
            "</xs:complexType>" +
            "</xs:schema>";

        /// <summary>
        /// Building an XmlSerializer generates serialization code, so each type's serializer is
        /// made once and reused.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, XmlSerializer> serializers = new ConcurrentDictionary<Type, XmlSerializer>();

        /// <summary>
        /// The serializer of the type; built once per type.
        /// </summary>
        public static XmlSerializer GetXmlSerializer<T>()
        {
            // Under a race GetOrAdd may run the factory more than once, but only one serializer is
            // stored and returned to every caller.
            return serializers.GetOrAdd(typeof(T), type => new XmlSerializer(type));
        }

        /// <summary>
        /// Adds the API schema to the set unless the set already has it.
        /// </summary>
        public static void ApplyXmlSchemaSet(XmlSchemaSet schemaSet)
        {
            if (schemaSet == null)
            {
                throw new ArgumentNullException("schemaSet");
            }

            // Locking the set itself keeps two callers of this method from both finding the marker
            // absent and adding the schema twice.
            lock (schemaSet)
            {
                // Schemas(ApiNamespace) yields only schemas with that target namespace; finding
                // the marker type in any of them ends the method without adding anything.
                foreach (XmlSchema schema in schemaSet.Schemas(ApiNamespace))
                {
                    foreach (XmlSchemaObject item in schema.Items)
                    {
                        var complexType = item as XmlSchemaComplexType;
                        if (complexType != null && complexType.Name == "ActionBlockTimingInformationReferenceDataType")
                        {
                            return;
                        }
                    }
                }

                using (var reader = new StringReader(ApiSchema))
                {
                    // With a null validation handler XmlSchema.Read throws on a schema error
                    // instead of reporting it; Add does not compile the set.
                    schemaSet.Add(XmlSchema.Read(reader, null));
                }
            }
        }
    }
}
