/*
 * Dynamic row object for grid binding. Each assignment to a member named Str stores the value's
 * text under Str0, Str1, Str2… in assignment order, so repeated `row.Str = x` calls build numbered
 * columns; any other member name is stored once under its own name. Member reads are looked up by
 * name in Properties.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using RaltaBex.Global;
namespace RaltaBex
{
/// <summary>
/// This is a helper class for dynamic properties, which can be used when line items templates are changed.
/// </summary>
    public class GridEntryStrStr : DynamicObject
    {
        private int _strCount = 0;
        public Dictionary<string, object> Properties =
            new Dictionary<string, object>();

        public override bool TryGetMember(
            GetMemberBinder binder, out object result)
        {
            return Properties.TryGetValue(binder.Name, out result);
        }

        public int StrCount
        {
            get { return _strCount; }
            set { _strCount = value; }
        }

        public override bool TrySetMember(
            SetMemberBinder binder, object value)
        {
            // A name that already exists is ignored and its first value is kept; Str is renamed
            // before storing, so it always adds a new entry.
            if (!Properties.Keys.Contains(binder.Name))
            {
                string sVal = value.ToString();
                if (binder.Name == "Str")
                {
                    Properties.Add(binder.Name + _strCount.ToString(), sVal);
                    // The counter advances only for Str, so after three Str assignments the keys
                    // are Str0 to Str2 and StrCount is 3.
                    _strCount++;
                }
                else
                {
                    Properties.Add(binder.Name, sVal);
                }
            }
            return true;
        }
    }
}
