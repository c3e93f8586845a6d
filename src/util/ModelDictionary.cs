using System;
using System.Collections.Generic;
using System.Reflection;

namespace ReconciliationService.util
{
    /// <summary>
    /// Turns a loaded settings object into the dictionary the setters of Global read: one entry
    /// per property, keyed by the prefix and the property name.
    /// </summary>
    public static class ModelDictionary
    {
        public static Dictionary<String, Object> toDictionary(Object model, String prefix = "")
        {
            Dictionary<String, Object> values = new Dictionary<String, Object>();
            foreach (PropertyInfo property in model.GetType().GetProperties())
            {
                values[prefix + property.Name] = property.GetValue(model, null);
            }
            return values;
        }
    }
}
