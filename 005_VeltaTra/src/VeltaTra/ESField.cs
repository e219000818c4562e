namespace CLDBCommon
{
    // A named
    // parameter value with its data type, and cESParams.SetValue that puts it by name.
    public class ESField
    {
        public object value;
        public string dbFldName = "";
        public ESDataTypes dbType;
    }

    public partial class cESParams
    {
        /// <summary> Sets the parameter of this name (a new one at the end if there is none) as text. </summary>
        public void SetValue(string name, ESField f)
        {
            int i = 0;
            while (i < Count() && get_name(i) != name)
                i++;
            AddParam(i, name, System.Convert.ToString(f.value));
        }
    }
}
