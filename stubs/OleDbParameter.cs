// Stand-in for System.Data.OleDb.OleDbParameter, compiled into the service only when the build is
// not on Windows: Mono throws NotImplementedException from the real class's constructor. It holds
// only what the project uses, a name and a value, which DataFunction hands on to SqlClient.
namespace System.Data.OleDb
{
    public sealed class OleDbParameter
    {
        public OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }
    }
}
