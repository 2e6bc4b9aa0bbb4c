using Newtonsoft.Json;

namespace CommonUtil
{
    /// <summary>
    /// JSON转换
    /// </summary>
    public static class JSONUtil
    {
        /// <summary>
        /// 对象转JSON
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string ObjectToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
        /// <summary>
        /// JSON转对象(数组为JArray,对象为JObject)
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static object JsonToObject(string json)
        {
            return JsonConvert.DeserializeObject(json);
        }
    }
}
