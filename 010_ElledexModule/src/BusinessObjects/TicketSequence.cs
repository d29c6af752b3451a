/*
 * Persists one counter per Part1/Part2 pair, with Sequence numbering main tickets and SubSequence
 * numbering sub-tickets under a Sequence, and renders them as the ticket number string.
 */
using DevExpress.Xpo;
using Elledex.Xpo.Persistent;

namespace Elledex.Module.BusinessObjects;

public class TicketSequence : ElledexBaseObjectGuid
{
    #region Construction, Fields & Properties
    public TicketSequence(Session session) : base(session)
    {
    }

    private int _subSequence;
    private int _sequence;
    private string _part2;
    private string _part1;

    public static bool UseTicketNumber;

    [Size(100)]
    public string Part1
    {
        get => _part1;
        set => SetPropertyValue(nameof(Part1), ref _part1, value);
    }

    [Size(100)]
    public string Part2
    {
        get => _part2;
        set => SetPropertyValue(nameof(Part2), ref _part2, value);
    }

    [Size(100)]
    public int Sequence
    { 
        get => _sequence; 
        set => SetPropertyValue(nameof(Sequence), ref _sequence, value); 
    }

    public int SubSequence
    {
        get => _subSequence;
        set => SetPropertyValue(nameof(SubSequence), ref _subSequence, value);
    }
    #endregion

    #region Methods
    /// <summary>
    /// A new record with Sequence 0 starts at 1, and one with a preset Sequence starts sub-number
    /// 1. A stored main record bumps Sequence (5 to 6), and a stored sub-record bumps SubSequence.
    /// </summary>
    public string CreateNextSequence()
    {
        if (IsNewObject)
        {
            if (Sequence == 0)
            {
                Sequence++;
            }
            else if (Sequence > 0 && SubSequence == 0)
            {
                SubSequence++;
            }
        }
        else
        {
            if (Sequence > 0 && SubSequence == 0)
            {
                Sequence++;
            }
            else if (SubSequence > 0)
            {
                SubSequence++;
            }
        }
        return ToString();
    }

    public override string ToString()
    {
        // Pads to three digits without truncating: Sequence 7 gives "12345-2023-007" and 1000
        // gives "12345-2023-1000"; the sub part is added only above zero.
        string result = $"{Part1}-{Part2}-{Sequence.ToString().PadLeft(3, char.Parse("0"))}";
        if (SubSequence > 0)
        {
            result += "-" + SubSequence.ToString().PadLeft(3, char.Parse("0"));
        }
        return result;
    }
    #endregion



}
