/*
 * Keeps a fixed number of datalog slots, each starting as the shared Datalog.Default. SetDatalog
 * replaces a slot in place, and DatalogInserted reports a slot as filled when it differs from
 * Default by value.
 */
using System;
using System.Collections.Generic;

namespace BlueCAL1S.Protocol
{
    public class Datalogs
    {
        IList<Datalog> datalogs;
        public Datalogs(int count)
        {
            datalogs = new List<Datalog>(count);
            for (int i = 0; i < count; i++)
                datalogs.Add(Datalog.Default);
        }

        public bool DatalogInserted(int index)
        {
            if ((index < 0) || (index >= datalogs.Count)) return false;
            // A datalog equal to Default in every compared field counts as not inserted.
            if (datalogs[index] != Datalog.Default) return true;
            return false;
        }

        public bool SetDatalog(Datalog dl, int index)
        {
            if ((index < 0) || (index >= datalogs.Count)) return false;
            // RemoveAt then Insert at the same index keeps the count and the positions of the
            // other slots.
            datalogs.RemoveAt(index);
            datalogs.Insert(index, dl);
            return true;
        }

        public Datalog GetDatalog(int index)
        {
            // A bad index throws here, where the two methods above return false.
            if ((index < 0) || (index >= datalogs.Count))
                throw new DatalogsFormatInvalidException();
            return datalogs[index];
        }
    }

    public class DatalogsFormatInvalidException : Exception
    {
        public override string Message
        {
            get
            {
                return "Datalogs have wrong format. It's likely the number of datalog beneath does not match the device number, but could be other reason(s). Please contact system administrator, support or developer to resolve the issue.";
            }
        }
    }
}
