/*
 * Holds a license code and an optional start and end time, each of which may be null.
 */
using System;

namespace Allevik.Client.Windows {

    public class ProLicense {

        public string Code {
            get;
            set;
        }

        public DateTime? End {
            get;
            set;
        }

        public DateTime? Start {
            get;
            set;
        }
    }
}
