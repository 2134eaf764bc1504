using System;
using System.Xml.Serialization;
using System.Diagnostics;
using System.ComponentModel;
#pragma warning disable 1591

namespace DorleRaPLib.MaxQb {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.1432"), DesignerCategory("code"), DebuggerStepThrough()]
    public class retrieveDataCompletedEventArgs : AsyncCompletedEventArgs {

        private object[] results;

        internal retrieveDataCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public double?[] Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((double?[])(this.results[0]));
            }
        }
    } 
}
#pragma warning restore 1591
