/*
 * Assigns ticket numbers of the form Part1-Part2-Sequence[-SubSequence] to tasks.
 * TryCreateTicketNumber decides whether a task needs a number. It then asks FindTicketID for a
 * counter record, which is built either from the source task's ticket number or from the customer
 * digits and the Index2 year. That record is loaded from, or created in, the task's session, and
 * its CreateNextSequence advances the counter and formats the number.
 */
using DevExpress.Xpo;
using Elledex.Xpo.Persistent;
using System.Text.RegularExpressions;

namespace Elledex.Module.BusinessObjects;

public static class TicketIDExtension
{
    public static void TryCreateTicketNumber(this Task task)
    {
        // Leaves the task unchanged unless it has a contact with a CustomerID, both Index2 and
        // Index3, and an Index3 name in the four listed names.
        if (task.Contact.IsNull() || task.Contact.CustomerID.IsEmpty() || task.Index2.IsNull() || task.Index3.IsNull() || ((SimpleBaseObjectOid)task.Index3).Name.IfEmpty().EqualsNone("Jahresakte", "Dauerakte", "Dauerakte Lohn", "Handakte"))
        {
            return;
        }
        // Without a StapleID, an existing number is kept only if it contains the customer digits,
        // raw or compacted below. Otherwise it is cleared and regenerated, and it stays empty if
        // no sequence is found.
        if (task.StapleID.IsEmpty() && task.TicketNumber.IsNotEmpty())
        {
            string full = task.Contact.TryGetCustomerIDNumber();
            string customerIdNumber = full;
            try
            {
                // Drops the two separator zeros: "1020345" matches as 1,0,2,0,345 and becomes
                // "12345".
                Match number = Regex.Match(full, @"(?'1'\d{1})0(?'2'\d{1})0(?'3'\d+)");
                if (number.Success)
                {
                    customerIdNumber = number.Groups["1"].Value + number.Groups["2"].Value + number.Groups["3"].Value;
                }
            }
            catch { }
            if (task.TicketNumber.Contains(full) || task.TicketNumber.Contains(customerIdNumber))
            {
                return;
            }
            else
            {
                task.TicketNumber = "";
            }
        }
        else if (task.TicketNumber.IsNotEmpty())
        {
            return;
        }
        var seq = task.FindTicketID();
        if (seq is null)
        {
            return;
        }
        task.TicketNumber = seq.CreateNextSequence();
    }

    public static TicketSequence FindTicketID(this Task task)
    {
        string part1 = "";
        string part2 = "";
        int sequence = 0;
        string code = task.GetSourceTaskTicketNumber();
        // A source number with at least two hyphens supplies both parts and the sequence directly.
        if (code.IsEmpty() || code.Count(x => x == '-') < 2)
        {
            part1 = task.Contact.TryGetCustomerIDNumber();
            if (part1.IsEmpty())
            {
                return null;
            }
            Regex yearregex = new Regex(@"\d+");
            // Takes the first digit run of Index2's name; with no digits iyear stays 0 and is
            // rejected below, so only years from 2015 up to 9999 pass.
            int.TryParse(yearregex.Match(task.Index2.Name.IfEmpty())?.Value, out int iyear);
            if (((SimpleBaseObjectOid)task.Index3).Name.Contains("Dauerakte"))
            {
                iyear = 9999;
            }
            if (iyear == 0 || iyear < 2015)
            {
                return null;
            }
            if (iyear.IsBetween(2015, 2100) && task.StartDate is not null && task.StartDate < new DateTime(2015, 1, 1))
            {
                return null;
            }
            else if (iyear > 9999)
            {
                return null;
            }
            part2 = iyear.ToString();
        }
        else
        {
            string[] input = code.Split('-');
            part1 = input.First();
            part2 = input[1];
            int.TryParse(input[2], out sequence);
        }

        TicketSequence result = null;
        var recs = task.Session.Query<TicketSequence>().Where(x => x.Part1 == part1 && x.Part2 == part2);
        // Plain tasks, or staples without a parsed sequence, use the main record (SubSequence 0);
        // a staple with a sequence uses the sub-record of that Sequence.
        if (task.StapleID.IsEmpty() || sequence == 0)
        {
            result = recs.FirstOrDefault(x => x.SubSequence == 0);
        }
        else if (sequence > 0)
        {
            result = recs.FirstOrDefault(x => x.Sequence == sequence && x.SubSequence > 0);
        }
        // A new record gets only the key parts here; for a staple it also takes the Sequence from
        // the source number or the main record, so its sub-numbers attach to that Sequence.
        if (result is null)
        {
            result = new TicketSequence(task.Session);
            result.Part1 = part1;
            result.Part2 = part2;
            if (task.StapleID.IsNotEmpty())
            {
                if (sequence > 0)
                {
                    result.Sequence = sequence;
                }
                else
                {
                    var origin = recs.FirstOrDefault(x => x.SubSequence == 0);
                    if (origin.IsNotNull())
                    {
                        result.Sequence = origin.Sequence;
                    }
                }
            }
        }
        return result;
    }

    public static string TryGetCustomerIDNumber(this Contact contact)
    {
        // Returns the first digit run of CustomerID, e.g. "K-00123" gives "00123", or "" when
        // there is no contact or no digits.
        if (contact == null) return "";
        Regex numbers = new Regex(@"\d+");
        return numbers.Match(contact.CustomerID.IfEmpty(""))?.Value;
    }


}
