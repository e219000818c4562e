using System;
using System.Collections.Generic;


namespace EsWeb.Models
{
    /// <summary>
    /// MbSessionData
    /// </summary>
    [Serializable()]
    public class MbSessionData : JsonSerializeObj
    {
        public ConnInfo thisConn;
        public MbFormProp MbFormProp;                     //Form Properties (AskTable corresponding to FormStructure)
        public MbScenario MbScenario;
        public MbFuncInfo MbFuncInfo;  
        public MbFormData MbFormData;               //ES Form Object Containing Tables (Tbl0, Tbl50, Tbl51, ...)

        public List<ESMbTable20> MbTables;
        public List<MbChart> Charts;


        //Construct
        public MbSessionData()
        {
            // Only this constructor creates an empty MbFormData; all other members start null.
            MbFormData = new MbFormData();
        }

        //_Used by JSON
        public MbSessionData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : 
            base(info, context)
        {
             
        }



    }

}
