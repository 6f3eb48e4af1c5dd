/*
 * Serializable record of a book's id, title, creation value and two display flags.
 */
using System;

namespace Zalmevel.CentralHub
{
    [Serializable]
    public sealed class MemoryBook
    {
        public string id, title, created;
        public bool plainTitle, serifBody;
    }
}
