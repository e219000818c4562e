/*
 * Serializable message shapes for a user-account exchange. UMInput carries a header
 * (esbInfo_Input) and the user record (requestInfo). UMOutput carries a header with return status,
 * code, message and times (esbInfo_Output), plus a Result/Message pair. All are plain property
 * bags with no logic.
 */
using System.Web;
using System.ComponentModel;
using System;

namespace EsWeb.WebService{
    [Serializable]
    [Description("UMOutput")]
    public class UMOutput{
        /// <summary>
        /// Both nested parts are created with the object, so a freshly constructed UMOutput has
        /// non-null esbInfo and resultInfo.
        /// </summary>
        public esbInfo_Output esbInfo = new esbInfo_Output();
        public resultInfo resultInfo = new resultInfo();
    }

    [Serializable]
    [Description("esbInfo")]
    public class esbInfo_Output{
        public string instId{get; set;}
        public string returnStatus{get; set;}
        public string returnCode{get; set;}
        public string returnMsg{get; set;}
        public string requestTime{get; set;}
        public string responseTime{get; set;}
        /// <summary>
        /// attr1 to attr3 are free string slots carried as they are; nothing here gives them a
        /// meaning.
        /// </summary>
        public string attr1{get; set;}
        public string attr2{get; set;}
        public string attr3{get; set;}
    }

    [Serializable]
    [Description("resultInfo")]
    public class resultInfo{
        public string Result{get; set;}
        public string Message{get; set;}
    }

    [Serializable]
    [Description("UMInput")]
    public class UMInput{
        /// <summary>
        /// As in UMOutput, both parts exist on a new instance, so callers can set their fields
        /// straight away.
        /// </summary>
        public esbInfo_Input esbInfo = new esbInfo_Input();
        public requestInfo requestInfo = new requestInfo();
    }

    [Serializable]
    [Description("esbInfo")]
    public class esbInfo_Input{
        public string instId{get; set;}
        public string requestTime{get; set;}
        public string attr1{get; set;}
        public string attr2{get; set;}
        public string attr3{get; set;}
    }

    [Serializable]
    [Description("requestInfo")]
    public class requestInfo{
        public string UserLogin{get; set;}
        public string UserName{get; set;}
        public string MobilePhone{get; set;}
        public string Email{get; set;}
        public string AccState{get; set;}
    }

}
