/*
 * Keeps the groups used for Outlook calendar events, one of which is the default group, and maps
 * Outlook color indexes to color values. SetDefaultGroup must run before GetGroup, which otherwise
 * throws. GetGroup picks the group whose DisplayName matches the first category of an event and
 * falls back to the default group when none matches or no category is given.
 */
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// The default group is also an entry in the list itself, not just this reference.
        /// </summary>
        public Group? DefaultGroup { get; private set; }

        /// <summary>
        /// Replacing the default removes the previous default from the list before the new one is
        /// appended at the end.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(DefaultGroup))
            {
                Remove(DefaultGroup);
            }

            DefaultGroup = defaultGroup;

            Add(DefaultGroup);
        }
        /// <summary>
        /// Maps Outlook color indexes 0 to 25 to RGB values through ColorHelper, for example 9
        /// gives (255, 0, 0); indexes 8 and 15 both give (128, 128, 128), and any other index
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            /*
            0 olColor Black Solid Black
            1 olColorMaroon Dark Red 128; 0; 0
            2 olColorGreen   Dark Green 0; 128; 0
            3 olColorOlive Olive 128; 128; 0
            4 olColorNavy  Navy 0; 0; 128
            5 olColorPurple Purple 128; 0; 128
            6 olColorTeal  Teal 0; 128; 128
            7 olColorGray  Gray 192; 192; 192
            8 olColorSilver Silver 128; 128; 128
            9 olColorRed  Bold Red 255; 0; 0
            10 olColorLime  Bold Green 0; 255; 0
            11 olColorYellow  Bold Yellow 255; 255; 0
            12 olColorBlue  Bold Blue 0; 0; 255
            13 olColorFuchsia  Bold Purple 255; 0; 255
                
            14 olColor25Gray 25% Gray212; 212; 212
            15 olColor50Gray 50% Gray128; 128; 128
            16 olColor75Gray 75% Gray64;  64;  64
                        
                        
            17 olColorTeaLime Green Green146; 208; 80
                
            18 olColorLightOrange 80% Orange247; 150; 70
            19 olColorTurquoise  Turquoise 75; 172; 198
            20 olColorLightYellow 60% Yellow(80% Lighter)255; 255; 204

            21 olColorLightGreen 60% Green(80% Lighter)216; 241; 220
            22 olColorSkyBlue  Sky Blue 218; 243; 254
            23 olColorTan  Tan 242; 220; 219

            24 olColorLightPurple 60% Purple(80% Lighter)233; 223; 236
            25 olColorAqua  Aqua  194; 229; 241

             */
            return outlookColor switch
            {
                0 => ColorHelper.RgbValuesToColor(0, 0, 0),
                1 => ColorHelper.RgbValuesToColor(128, 0, 0),
                2 => ColorHelper.RgbValuesToColor(0, 128, 0),
                3 => ColorHelper.RgbValuesToColor(128, 128, 0),
                4 => ColorHelper.RgbValuesToColor(0, 0, 128),
                5 => ColorHelper.RgbValuesToColor(128, 0, 128),
                6 => ColorHelper.RgbValuesToColor(0, 128, 128),
                7 => ColorHelper.RgbValuesToColor(192, 192, 192),
                8 => ColorHelper.RgbValuesToColor(128, 128, 128),
                9 => ColorHelper.RgbValuesToColor(255, 0, 0),
                10 => ColorHelper.RgbValuesToColor(0, 255, 0),
                11 => ColorHelper.RgbValuesToColor(255, 255, 0),
                12 => ColorHelper.RgbValuesToColor(0, 0, 255),
                13 => ColorHelper.RgbValuesToColor(255, 0, 255),

                14 => ColorHelper.RgbValuesToColor(212, 212, 212),
                15 => ColorHelper.RgbValuesToColor(128, 128, 128),
                16 => ColorHelper.RgbValuesToColor(64 , 64 , 64 ),

                17 => ColorHelper.RgbValuesToColor(146, 208, 80),

                18 => ColorHelper.RgbValuesToColor(247, 150, 70 ),
                19 => ColorHelper.RgbValuesToColor(75 , 172, 198),
                20 => ColorHelper.RgbValuesToColor(255, 255, 204),

                21 => ColorHelper.RgbValuesToColor(216, 241, 220),
                22 => ColorHelper.RgbValuesToColor(218, 243, 254),
                23 => ColorHelper.RgbValuesToColor(242, 220, 219),

                24 => ColorHelper.RgbValuesToColor(233, 223, 236),
                25 => ColorHelper.RgbValuesToColor(194, 229, 241),
                _ => throw new ArgumentOutOfRangeException("outlookColor"),
            };
        }

        /// <summary>
        /// Only the first category counts: for "Work, Travel" the split gives "Work" and " Travel",
        /// the first is trimmed to "Work", and the group whose DisplayName is exactly "Work"
        /// (case-sensitive) is returned, otherwise DefaultGroup.
        /// </summary>
        public Group GetGroup(string? categories)
        {
            if (DefaultGroup == null)
            {
                // A plain Exception signals that SetDefaultGroup has not been called yet.
                throw new Exception("No default group found.");
            }
            
            // Null or empty categories go straight to the default group; the split inside the
            // lambda is repeated for each group checked.
            return string.IsNullOrEmpty(categories) ? 
                DefaultGroup : 
                this.FirstOrDefault(groupItem => groupItem.DisplayName == categories.Split(',', StringSplitOptions.RemoveEmptyEntries).First().Trim()) ?? DefaultGroup;
        }
    }
}
