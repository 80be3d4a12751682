using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Telbezo.Palplus.Base;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.TimingInformation;

using TimingInformation = System.Collections.Generic.List<Telbezo.Palplus.SampleLibrary.IActionBlockTimingInformation>;

namespace Telbezo.Palplus.Scheduler
{
    /// <summary>
    /// Wrapper class used for serialization of an ActionBlockTimingInformation in a TimingInformation. Instead of serializing
    /// the potentially large amount of data of the referenced ActionBlockTimingInformation, an ActionBlockTimingInformationReference
    /// just serializes a simple Id representing the reference. After deserialzation, the reference has to be set via SetReference().
    /// </summary>
    [XmlSchemaProvider("GenerateSchema")]
    [XmlRoot(ElementName = "ActionBlockRef", Namespace = "http://vendor.example/pal3/api/v1/")]
    public class ActionBlockTimingInformationReference : IActionBlockTimingInformation, IXmlSerializable
    {
        /// <summary>
        /// Built once, when the type is first used, and shared by all instances.
        /// </summary>
        public static readonly XmlSerializer XmlSerializer = XmlSerialization.GetXmlSerializer<ActionBlockTimingInformationReference>();

        /// <summary>
        /// Stays null after deserialization until SetReference is called. Until then every wrapped
        /// member below throws NullReferenceException.
        /// </summary>
        private IActionBlockTimingInformation referencedActionBlock;

        /// <summary>
        /// Creates an ActionBlockTimingInformationReference with a Id and a reference to an existing ActionBlockTimingInformation.
        /// </summary>
        /// <param name="id">The Id assigned to the reference.</param>
        /// <param name="refActionBlock">The reference to an existing ActionBlockTimingInformation</param>
        public ActionBlockTimingInformationReference(int id, IActionBlockTimingInformation refActionBlock)
        {
            Id = id;
            // ReferenceId is taken once from the block's Id. A later change to that Id is not
            // reflected here.
            ReferenceId = refActionBlock.Id;
            referencedActionBlock = refActionBlock;
        }

        /// <summary>
        /// Used for deserialization.
        /// </summary>
        internal ActionBlockTimingInformationReference()
        {
        }

        /// <summary>
        /// Sets the reference to an existing ActionBlockTimingInformation (probably in a TimingInformation)
        /// </summary>
        /// <param name="refActionBlock">The reference to an existing ActionBlockTimingInformation</param>
        internal void SetReference(IActionBlockTimingInformation refActionBlock)
        {
            // ReferenceId is not updated, so the block passed must be the one whose Id equals
            // ReferenceId.
            referencedActionBlock = refActionBlock;
        }

        public int Id
        {
            get;
            private set;
        }

        public int ReferenceId
        {
            get;
            private set;
        }

        #region PAL-Wrapper IActionBlockTimingInformation members

        public ActionBlockType Type
        {
            get
            {
                return referencedActionBlock.Type;
            }
        }

        public ResourceType AssignedResourceType
        {
            get
            {
                return referencedActionBlock.AssignedResourceType;
            }
        }

        public string AssignedResourceId
        {
            get
            {
                return referencedActionBlock.AssignedResourceId;
            }
            set
            {
                // Writes through to the referenced block, so every holder of that block sees the
                // new value.
                referencedActionBlock.AssignedResourceId = value;
            }
        }

        public int AssignedResourceIndex
        {
            get
            {
                return referencedActionBlock.AssignedResourceIndex;
            }
        }

        public int StartTime
        {
            get
            {
                return referencedActionBlock.StartTime;
            }
            // Assignments are discarded; the value always comes from the referenced block.
            set
            {
                // no effect
            }
        }

        public int Duration
        {
            get
            {
                return referencedActionBlock.Duration;
            }
            set
            {
                // no effect
            }
        }

        public ActionBlockState State
        {
            get
            {
                return referencedActionBlock.State;
            }
        }

        #endregion

        #region IXmlSerializable

        /// <summary>
        /// Named by the XmlSchemaProvider attribute. The returned type name uses the same namespace
        /// as XmlRoot.
        /// </summary>
        public static XmlQualifiedName GenerateSchema(XmlSchemaSet schemaSet)
        {
            XmlSerialization.ApplyXmlSchemaSet(schemaSet);

            return new XmlQualifiedName("ActionBlockTimingInformationReferenceDataType", "http://vendor.example/pal3/api/v1/");
        }

        public XmlSchema GetSchema()
        {
            // IXmlSerializable expects null here; the schema comes from GenerateSchema instead.
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

#pragma warning disable S1066

            // Both attributes are mandatory; a missing one throws XmlException instead of falling
            // back to 0.
            if (!reader.MoveToAttribute("id"))
            {
                throw new XmlException("missing attribute 'id'");
            }

            // Throws if the attribute text is not an integer.
            Id = reader.ReadContentAsInt();

            // read references (then possible to have a reference to a reference)
            // -> current reference does not have to exist at this point!

            if (!reader.MoveToAttribute("referenceId"))
            {
                throw new XmlException("missing attribute 'referenceId'");
            }

            // Only the two ids are restored; the referenced block remains unset.
            ReferenceId = reader.ReadContentAsInt();

            // The element is consumed, so the serializer goes on with the content that follows.
            reader.MoveToElement();
            reader.Skip();

#pragma warning restore S1066
        }


        public void WriteXml(XmlWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Only attributes are written here. The enclosing element is written by the serializer
            // that calls WriteXml.
            writer.WriteStartAttribute("id");
            writer.WriteValue(Id);
            writer.WriteEndAttribute();

            writer.WriteStartAttribute("referenceId");
            writer.WriteValue(ReferenceId);
            writer.WriteEndAttribute();
        }

        #endregion

        #region serialization methods

        /// <summary>
        /// Create an action block from xml.
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static ActionBlockTimingInformationReference FromXml(XmlReader reader)
        {
            // The result has no referenced block; call SetReference before reading any wrapped
            // member.
            var result = new ActionBlockTimingInformationReference();
            result.ReadXml(reader);
            return result;
        }

        #endregion
    }
}
