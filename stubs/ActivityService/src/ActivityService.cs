// Stand-in for the plug-in service ActivityService (the update server delivers it; the launcher asks
// for 1.0.0.0, which it reads with its API 7 as 1.0.7.0), written for this project: the launcher
// starts it for accounts on inside.corp.example and calls none of its members.
using Json;
using Lib;

namespace Plugin
{
    public class ActivityService : ISBISService
    {
        public ActivityService(JsonObject Params)
        {
        }
    }
}
