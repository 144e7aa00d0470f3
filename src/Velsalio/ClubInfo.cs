namespace Velsalio.Models
{
    /// <summary>
    /// A club as the sensor knows it: its type, the selector sent normally and in swing-stick
    /// mode, and the club number.
    /// </summary>
    public class ClubInfo
    {
        public enum ClubType
        {
            driver, wood3, wood5, wood7, iron4, iron5, iron6, iron7, iron8, iron9, P_Wedge, A_Wedge, S_Wedge, putter
        }

        public ClubType clubType;
        public int realSel;
        public int virtualSel;
        public int num;

        public ClubInfo(ClubType clubType, int realSel, int virtualSel, int num)
        {
            this.clubType = clubType;
            this.realSel = realSel;
            this.virtualSel = virtualSel;
            this.num = num;
        }
    }
}
