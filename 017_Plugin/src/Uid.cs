/*
 * Holds a type part and a document part, converting to and from the colon-joined "type:id" text
 * that calcRelatedDoc writes.
 */
namespace Plugin {
    using System;
    
    using Json;
    using Lib;

    public struct Uid {
        public string idType {
            set;
            get;
        }
        public string idDoc {
            set;
            get;
        }

        /// <summary>
        /// The input is split on every colon and only the first two parts are kept, so "A:B:C"
        /// gives idDoc "B". Text without a colon throws IndexOutOfRangeException.
        /// </summary>
        public static implicit operator Uid(string id) {
            string idDoc = id;
            string[] outVals = idDoc.Split(":".ToCharArray());
            return new Uid {
                idType = outVals[0],
                idDoc = outVals[1]
            };
        }

        public static Uid uid(string idType, string idDoc) {
            return new Uid {
                idType = idType,
                idDoc = idDoc
            };
        }

        public static string get(string idType, string idDoc) {
            return string.Format("{0}:{1}", idType, idDoc);
        }

        public override string ToString() {
            return string.Format("{0}:{1}", idType, idDoc);
        }
    }
}
