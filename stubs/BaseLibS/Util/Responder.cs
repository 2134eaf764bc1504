// Stand-in for the outside library's channel that carries progress and comments back from a worker.
using System;

namespace BaseLibS.Util {
    public class Responder {
        private readonly Action<string> commentAction;
        private readonly Action<double> progressAction;
        public Responder() { }
        public Responder(Action<string> commentAction, Action<double> progressAction = null) {
            this.commentAction = commentAction;
            this.progressAction = progressAction;
        }
        /// <summary>The last comment passed on, or null.</summary>
        public string LastComment { get; private set; }
        /// <summary>The last progress reported, a fraction between 0 and 1.</summary>
        public double LastProgress { get; private set; }
        public void Comment(string s) {
            LastComment = s;
            commentAction?.Invoke(s);
        }
        public void Progress(double fraction) {
            LastProgress = fraction;
            progressAction?.Invoke(fraction);
        }
    }
}
