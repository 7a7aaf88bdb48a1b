// database_con.cs names its logger after ExSignRules.App, the admin program's WPF Application,
// which Mono cannot load; the tests build that file with this App in its place.
namespace ExSignRules
{
    internal class App
    {
    }
}
