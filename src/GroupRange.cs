/*
 * Plain data holder for a named range with ushort start and end bounds, string identifiers that
 * include a parent range id, an unfiltered flag, and comment and description text. It has no
 * logic, and every field starts at its default (zero, false or null) until it is set.
 */
namespace Selsatia.HomeServer.Ets4Xml2Hsxml2
{
    /// <summary>
    /// Represents a range.
    /// </summary>
    internal class GroupRange
    {
        private ushort _start;
        private ushort _end;
        private string _name;
        private string _id;
        private string _parentRangeId;
        private bool _unfiltered;
        private string _comment;
        private string _description;

        /// <summary>
        /// ushort limits the bounds to 0 to 65535; nothing here checks that Start is not greater
        /// than End.
        /// </summary>
        internal ushort Start {
            get { return _start; }
            set { _start = value; }
        }



        internal ushort End {
            get { return _end; }
            set { _end = value; }
        }



        internal string Name {
            get { return _name; }
            set { _name = value; }
        }



        internal string Id {
            get { return _id; }
            set { _id = value; }
        }



        internal string ParentRangeId {
            get { return _parentRangeId; }
            set { _parentRangeId = value; }
        }



        internal bool Unfiltered {
            get { return _unfiltered; }
            set { _unfiltered = value; }
        }



        internal string Comment {
            get { return _comment; }
            set { _comment = value; }
        }


        internal string Description {
            get { return _description; }
            set { _description = value; }
        }
    }
}
