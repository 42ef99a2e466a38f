/*
 * Mutable data record holding a filename, creation and modification timestamps, and free-text
 * details, with only auto-properties and no behaviour.
 */
using System;

namespace EZStorage
{
    public class DirObject
    {
        public string Filename { get; set; }
        public DateTime DateModified { get; set; }
        public DateTime DateCreated { get; set; }
        public string Details { get; set; }
    }
}
