using System;
using System.Diagnostics;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Xml.Schema;


namespace Telbezo.Palplus.Scheduler.PalPlusSchedulerWebservice
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://vendor.example/pal3/api/v1/")]
    public partial class SequenceStatusDataType : object, System.ComponentModel.INotifyPropertyChanged {
        
        private SampleStateInfoDataType currentSampleField;
        
        private SampleStateInfoDataType nextSampleField;
        
        private System.DateTime startTimeField;
        
        private System.DateTime endTimeField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public SampleStateInfoDataType CurrentSample {
            get {
                return this.currentSampleField;
            }
            set {
                this.currentSampleField = value;
                this.RaisePropertyChanged("CurrentSample");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public SampleStateInfoDataType NextSample {
            get {
                return this.nextSampleField;
            }
            set {
                this.nextSampleField = value;
                this.RaisePropertyChanged("NextSample");
            }
        }
        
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
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
