/*
 * Wraps data in an envelope with optional paging links and a list of errors. Paging and Errors are
 * left out of the JSON while null, whereas Data is always written.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxteMex.Optimizely.Search.Models
{
    public class ApiResponseObject
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public TokenPaging Paging { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<ResponseError> Errors { get; set; }

        public object Data { get; set; }

        public ApiResponseObject(object data = null, TokenPaging paging = null)
        {
            Data = data;
            Paging = paging;
        }

        /// <summary>
        /// Both AddError overloads create the list on first use, so an envelope with no errors
        /// omits the Errors member entirely.
        /// </summary>
        public void AddError(string message)
        {
            if (Errors == null) Errors = new List<ResponseError>();
            Errors.Add(new ResponseError { Message = message });
        }

        public void AddError(Guid contentGuid, Exception ex)
        {
            if (Errors == null) Errors = new List<ResponseError>();
            Errors.Add(new ResponseError{ ContentGuid = contentGuid, Message = ex.Message, HResult = ex.HResult});
        }
    }

}
