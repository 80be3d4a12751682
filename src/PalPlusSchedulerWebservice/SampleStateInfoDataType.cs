/*
 * Carries one sample's client id, sample id, state and planned start and end as XML attributes in
 * the API namespace, and notifies listeners whenever a value is set. Each setter stores the value
 * in its backing field and then calls RaisePropertyChanged with the property's own name, so a
 * listener reads the new value when the event arrives. There is no equality check, so setting an
 * unchanged value still raises the event.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;


namespace Telbezo.Palplus.Scheduler.PalPlusSchedulerWebservice
{
    /// <summary>
    /// State and planned times of one sample, in the form of the web service.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://vendor.example/pal3/api/v1/")]
    public partial class SampleStateInfoDataType : object, System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Backing fields stay private; XmlSerializer reads and writes the public properties, whose
        /// setters run during deserialization and raise PropertyChanged there too.
        /// </summary>
        private string clientIdField;
        
        private string sampleIdField;
        
        private string stateField;
        
        /// <summary>
        /// DateTime is a value type, so an unset time is DateTime.MinValue rather than null, and
        /// the attribute is still written for it.
        /// </summary>
        private System.DateTime startTimeField;
        
        private System.DateTime endTimeField;
        
        /// <summary>Id of the client.</summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string clientId {
            get {
                return this.clientIdField;
            }
            set {
                this.clientIdField = value;
                // The store comes before the event so handlers that read clientId see the new
                // value.
                this.RaisePropertyChanged("clientId");
            }
        }
        
        /// <summary>Id of the sample.</summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string sampleId {
            get {
                return this.sampleIdField;
            }
            set {
                this.sampleIdField = value;
                this.RaisePropertyChanged("sampleId");
            }
        }
        
        /// <summary>State of the sample.</summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string state {
            get {
                return this.stateField;
            }
            set {
                this.stateField = value;
                this.RaisePropertyChanged("state");
            }
        }
        
        /// <summary>Planned start.</summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime startTime {
            get {
                return this.startTimeField;
            }
            set {
                this.startTimeField = value;
                this.RaisePropertyChanged("startTime");
            }
        }
        
        /// <summary>Planned end.</summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime endTime {
            get {
                return this.endTimeField;
            }
            set {
                this.endTimeField = value;
                this.RaisePropertyChanged("endTime");
            }
        }
        
        /// <summary>Raised when a property changed.</summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>Raises PropertyChanged.</summary>
        protected void RaisePropertyChanged(string propertyName) {
            // Copying the delegate to a local means an unsubscribe on another thread between the
            // null check and the call cannot leave a null to invoke.
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                // The name passed must match the property name exactly, because listeners use it
                // to decide which value to re-read.
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
