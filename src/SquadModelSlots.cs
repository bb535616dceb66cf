/*
 * Declares one sealed subclass of SquadBodyReplacement per slot from 93 to 127, each differing
 * from the others only in the constant its Slot override returns. SquadModelSlots then collects
 * the types in a 128-entry array whose position for each type equals that type's Slot value. A
 * slot number can therefore be mapped to a type through the array, and a type back to its number
 * through Slot. The two must be edited together, because nothing in this code checks that they
 * agree.
 */
using System;

namespace SquadPlayermodels
{
    /// <summary>
    /// Sealed, so no further subclass can inherit Slot 93 and reuse the number under a second type
    /// name. The three-digit padding in the class name keeps the names sorting in the same order as
    /// their slot numbers.
    /// </summary>
    public sealed class SquadModel093 : SquadBodyReplacement
    {
        /// <summary>
        /// This value must equal this type's index in SquadModelSlots.Types. SquadModel093 appears
        /// in the 24th row of four entries, at position 1, and 23 × 4 + 1 = 93.
        /// </summary>
        protected override int Slot => 93;
    }

    /// <summary>
    /// Follows the pattern of SquadModel093: an empty subclass whose only content is the slot
    /// constant.
    /// </summary>
    public sealed class SquadModel094 : SquadBodyReplacement
    {
        protected override int Slot => 94;
    }

    public sealed class SquadModel095 : SquadBodyReplacement
    {
        protected override int Slot => 95;
    }

    public sealed class SquadModel096 : SquadBodyReplacement
    {
        protected override int Slot => 96;
    }

    public sealed class SquadModel097 : SquadBodyReplacement
    {
        protected override int Slot => 97;
    }

    public sealed class SquadModel098 : SquadBodyReplacement
    {
        protected override int Slot => 98;
    }

    public sealed class SquadModel099 : SquadBodyReplacement
    {
        protected override int Slot => 99;
    }

    /// <summary>
    /// The zero-padded name widens to three real digits here with no change in pattern. In the
    /// table, SquadModel100 opens row 26, and 25 × 4 = 100, matching its Slot.
    /// </summary>
    public sealed class SquadModel100 : SquadBodyReplacement
    {
        /// <summary>
        /// Any typo in one of these constants would silently give two types the same slot, or leave
        /// a type's number pointing at a different entry in the table.
        /// </summary>
        protected override int Slot => 100;
    }

    public sealed class SquadModel101 : SquadBodyReplacement
    {
        protected override int Slot => 101;
    }

    public sealed class SquadModel102 : SquadBodyReplacement
    {
        protected override int Slot => 102;
    }

    public sealed class SquadModel103 : SquadBodyReplacement
    {
        protected override int Slot => 103;
    }

    public sealed class SquadModel104 : SquadBodyReplacement
    {
        protected override int Slot => 104;
    }

    public sealed class SquadModel105 : SquadBodyReplacement
    {
        protected override int Slot => 105;
    }

    public sealed class SquadModel106 : SquadBodyReplacement
    {
        protected override int Slot => 106;
    }

    public sealed class SquadModel107 : SquadBodyReplacement
    {
        protected override int Slot => 107;
    }

    public sealed class SquadModel108 : SquadBodyReplacement
    {
        protected override int Slot => 108;
    }

    public sealed class SquadModel109 : SquadBodyReplacement
    {
        protected override int Slot => 109;
    }

    public sealed class SquadModel110 : SquadBodyReplacement
    {
        protected override int Slot => 110;
    }

    public sealed class SquadModel111 : SquadBodyReplacement
    {
        protected override int Slot => 111;
    }

    /// <summary>
    /// From this point to the end of the file, each class's number, its Slot value and its table
    /// position are all the same integer.
    /// </summary>
    public sealed class SquadModel112 : SquadBodyReplacement
    {
        protected override int Slot => 112;
    }

    public sealed class SquadModel113 : SquadBodyReplacement
    {
        protected override int Slot => 113;
    }

    public sealed class SquadModel114 : SquadBodyReplacement
    {
        protected override int Slot => 114;
    }

    public sealed class SquadModel115 : SquadBodyReplacement
    {
        protected override int Slot => 115;
    }

    public sealed class SquadModel116 : SquadBodyReplacement
    {
        protected override int Slot => 116;
    }

    public sealed class SquadModel117 : SquadBodyReplacement
    {
        protected override int Slot => 117;
    }

    public sealed class SquadModel118 : SquadBodyReplacement
    {
        protected override int Slot => 118;
    }

    public sealed class SquadModel119 : SquadBodyReplacement
    {
        protected override int Slot => 119;
    }

    public sealed class SquadModel120 : SquadBodyReplacement
    {
        protected override int Slot => 120;
    }

    public sealed class SquadModel121 : SquadBodyReplacement
    {
        protected override int Slot => 121;
    }

    public sealed class SquadModel122 : SquadBodyReplacement
    {
        protected override int Slot => 122;
    }

    public sealed class SquadModel123 : SquadBodyReplacement
    {
        protected override int Slot => 123;
    }

    public sealed class SquadModel124 : SquadBodyReplacement
    {
        protected override int Slot => 124;
    }

    public sealed class SquadModel125 : SquadBodyReplacement
    {
        protected override int Slot => 125;
    }

    public sealed class SquadModel126 : SquadBodyReplacement
    {
        protected override int Slot => 126;
    }

    /// <summary>
    /// The last declared type. A new slot needs a class here, a new table entry and a larger array
    /// size.
    /// </summary>
    public sealed class SquadModel127 : SquadBodyReplacement
    {
        /// <summary>
        /// 127 is the highest index of the 128-element table, so this is the largest Slot the table
        /// can map back to a type.
        /// </summary>
        protected override int Slot => 127;
    }

    /// <summary>
    /// Holds the slot-to-type lookup as a static readonly field. The array reference cannot be
    /// reassigned, but its elements can still be overwritten by any code in the assembly, since the
    /// class is internal. C# requires the element count in the initializer to match the declared
    /// size of 128, so adding or removing an entry without changing that size fails to compile.
    /// Entries are grouped four per line, so the first entry on a given line has index four times
    /// that line's position within the initializer.
    /// </summary>
    internal static class SquadModelSlots
    {
        // Indexed by slot, so each slot resolves its matching replacement type.
        public static readonly Type[] Types = new Type[128]
        {
            typeof(SquadModel000), typeof(SquadModel001), typeof(SquadModel002), typeof(SquadModel003),
            typeof(SquadModel004), typeof(SquadModel005), typeof(SquadModel006), typeof(SquadModel007),
            typeof(SquadModel008), typeof(SquadModel009), typeof(SquadModel010), typeof(SquadModel011),
            typeof(SquadModel012), typeof(SquadModel013), typeof(SquadModel014), typeof(SquadModel015),
            typeof(SquadModel016), typeof(SquadModel017), typeof(SquadModel018), typeof(SquadModel019),
            typeof(SquadModel020), typeof(SquadModel021), typeof(SquadModel022), typeof(SquadModel023),
            typeof(SquadModel024), typeof(SquadModel025), typeof(SquadModel026), typeof(SquadModel027),
            typeof(SquadModel028), typeof(SquadModel029), typeof(SquadModel030), typeof(SquadModel031),
            typeof(SquadModel032), typeof(SquadModel033), typeof(SquadModel034), typeof(SquadModel035),
            typeof(SquadModel036), typeof(SquadModel037), typeof(SquadModel038), typeof(SquadModel039),
            typeof(SquadModel040), typeof(SquadModel041), typeof(SquadModel042), typeof(SquadModel043),
            typeof(SquadModel044), typeof(SquadModel045), typeof(SquadModel046), typeof(SquadModel047),
            typeof(SquadModel048), typeof(SquadModel049), typeof(SquadModel050), typeof(SquadModel051),
            typeof(SquadModel052), typeof(SquadModel053), typeof(SquadModel054), typeof(SquadModel055),
            typeof(SquadModel056), typeof(SquadModel057), typeof(SquadModel058), typeof(SquadModel059),
            typeof(SquadModel060), typeof(SquadModel061), typeof(SquadModel062), typeof(SquadModel063),
            typeof(SquadModel064), typeof(SquadModel065), typeof(SquadModel066), typeof(SquadModel067),
            typeof(SquadModel068), typeof(SquadModel069), typeof(SquadModel070), typeof(SquadModel071),
            typeof(SquadModel072), typeof(SquadModel073), typeof(SquadModel074), typeof(SquadModel075),
            typeof(SquadModel076), typeof(SquadModel077), typeof(SquadModel078), typeof(SquadModel079),
            typeof(SquadModel080), typeof(SquadModel081), typeof(SquadModel082), typeof(SquadModel083),
            typeof(SquadModel084), typeof(SquadModel085), typeof(SquadModel086), typeof(SquadModel087),
            typeof(SquadModel088), typeof(SquadModel089), typeof(SquadModel090), typeof(SquadModel091),
            typeof(SquadModel092), typeof(SquadModel093), typeof(SquadModel094), typeof(SquadModel095),
            typeof(SquadModel096), typeof(SquadModel097), typeof(SquadModel098), typeof(SquadModel099),
            typeof(SquadModel100), typeof(SquadModel101), typeof(SquadModel102), typeof(SquadModel103),
            typeof(SquadModel104), typeof(SquadModel105), typeof(SquadModel106), typeof(SquadModel107),
            typeof(SquadModel108), typeof(SquadModel109), typeof(SquadModel110), typeof(SquadModel111),
            typeof(SquadModel112), typeof(SquadModel113), typeof(SquadModel114), typeof(SquadModel115),
            typeof(SquadModel116), typeof(SquadModel117), typeof(SquadModel118), typeof(SquadModel119),
            typeof(SquadModel120), typeof(SquadModel121), typeof(SquadModel122), typeof(SquadModel123),
            typeof(SquadModel124), typeof(SquadModel125), typeof(SquadModel126), typeof(SquadModel127),
        };
    }
}
