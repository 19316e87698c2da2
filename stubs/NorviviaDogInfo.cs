// Stand-in for the maker's licence dog (hardware key and its licence server). The licence check stays
// in force: the remote server always refuses, and the local dog counts as plugged only after a test's
// own call to PDPTimeDog.PlugLocalDog; nothing in the project, its start or its settings calls it.
using GardetorUsing;

namespace NorviviaDogInfo
{
    public class PDPTimeDog
    {
        private static bool bLocalPlugged = false;

        public static void PlugLocalDog(bool bPlugged)
        {
            bLocalPlugged = bPlugged;
        }

        public void CheckRemote(string strIP, int nPort)
        {
            throw new CanSeeExcept("授权服务器拒绝访问");
        }

        public void CheckLocal()
        {
            if (!bLocalPlugged) throw new CanSeeExcept("未检测到加密狗");
        }
    }
}
