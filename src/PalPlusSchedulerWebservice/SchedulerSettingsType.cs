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
    public partial class SchedulerSettingsType : object, System.ComponentModel.INotifyPropertyChanged {
        
        private int bufferTimeField;
        
        private string accessModeField;
        
        private bool resetRobotWhenGoingIdleField;
        
        private bool automaticResetOnAbortField;
        
        private bool automaticResetOnErrorField;
        
        private string errorReactionModeField;
        
        private string scriptSyntaxVersionField;
        
        private long maximumScriptSizeField;
        
        private bool enableDebugInExecutionLogField;
        
        private bool enableDebugInExecutionLogFieldSpecified;
        
        private bool disableTerminalStopDuringRunField;
        
        private bool disableTerminalStopDuringRunFieldSpecified;
        
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int bufferTime {
            get {
                return this.bufferTimeField;
            }
            set {
                this.bufferTimeField = value;
                this.RaisePropertyChanged("bufferTime");
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string accessMode {
            get {
                return this.accessModeField;
            }
            set {
                this.accessModeField = value;
                this.RaisePropertyChanged("accessMode");
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool resetRobotWhenGoingIdle {
            get {
                return this.resetRobotWhenGoingIdleField;
            }
            set {
                this.resetRobotWhenGoingIdleField = value;
                this.RaisePropertyChanged("resetRobotWhenGoingIdle");
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool automaticResetOnAbort {
            get {
                return this.automaticResetOnAbortField;
            }
            set {
                this.automaticResetOnAbortField = value;
                this.RaisePropertyChanged("automaticResetOnAbort");
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool automaticResetOnError {
            get {
                return this.automaticResetOnErrorField;
            }
            set {
                this.automaticResetOnErrorField = value;
                this.RaisePropertyChanged("automaticResetOnError");
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string errorReactionMode {
            get {
                return this.errorReactionModeField;
            }
            set {
                this.errorReactionModeField = value;
                this.RaisePropertyChanged("errorReactionMode");
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string scriptSyntaxVersion {
            get {
                return this.scriptSyntaxVersionField;
            }
            set {
                this.scriptSyntaxVersionField = value;
                this.RaisePropertyChanged("scriptSyntaxVersion");
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public long maximumScriptSize {
            get {
                return this.maximumScriptSizeField;
            }
            set {
                this.maximumScriptSizeField = value;
                this.RaisePropertyChanged("maximumScriptSize");
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool enableDebugInExecutionLog {
            get {
                return this.enableDebugInExecutionLogField;
            }
            set {
                this.enableDebugInExecutionLogField = value;
                this.RaisePropertyChanged("enableDebugInExecutionLog");
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool enableDebugInExecutionLogSpecified {
            get {
                return this.enableDebugInExecutionLogFieldSpecified;
            }
            set {
                this.enableDebugInExecutionLogFieldSpecified = value;
                this.RaisePropertyChanged("enableDebugInExecutionLogSpecified");
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool disableTerminalStopDuringRun {
            get {
                return this.disableTerminalStopDuringRunField;
            }
            set {
                this.disableTerminalStopDuringRunField = value;
                this.RaisePropertyChanged("disableTerminalStopDuringRun");
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool disableTerminalStopDuringRunSpecified {
            get {
                return this.disableTerminalStopDuringRunFieldSpecified;
            }
            set {
                this.disableTerminalStopDuringRunFieldSpecified = value;
                this.RaisePropertyChanged("disableTerminalStopDuringRunSpecified");
            }
        }
        
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
                this.RaisePropertyChanged("Value");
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
