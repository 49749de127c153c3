// Stand-in (stubs/): the maker's session databases, used only by Program.sendLocalSessions,
// which nothing calls. It only lets GalsaNor build; it stores and sends nothing.
namespace SMKsocratesCOMDLL
{
    public class database
    {
        public void connectDatabase() { }

        public void closeDatabase() { }
    }

    public class localDatabase
    {
        public void sendSessionsLocal(socratesConfig config) { }

        public void sendSessionsLocalSocrates(socratesConfig config) { }
    }
}
