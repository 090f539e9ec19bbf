using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace MelviRix.Test.Logic
{
    /// <summary>Reads back the lists and images that the settings keep in their ExtSetting blob.</summary>
    public static partial class SerializerHelper
    {
        /// <summary>
        /// A list written with TypeNameHandling.All (the check formulas keep their class); an empty
        /// or null text gives an empty list.
        /// </summary>
        public static ObservableCollection<T> DeserializeParamList<T>(string json)
        {
            ObservableCollection<T> list = null;
            if (!string.IsNullOrEmpty(json))
            {
                list = JsonConvert.DeserializeObject<ObservableCollection<T>>(json,
                    new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All });
            }
            return list ?? new ObservableCollection<T>();
        }
    }
}
