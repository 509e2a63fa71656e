/*
 * Reflection-based equality comparers for quest data. QuestDataEquality treats two quests as equal
 * when they share a runtime type, every public field matches, and every public property matches by
 * its ToString text. QuestPropertiesDataEquality checks the public fields only. Fields holding
 * lists are compared element by element in order, and other values through their own Equals. Each
 * check logs the first mismatch through QuestInfoDebug and stops there.
 */
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

public static class QuestEquality
{
    private static class EqualityHelper
    {
        public static bool ReferencesEqual(object obj1, object obj2)
        {
            // If both are null, they are "reference equal"
            if (obj1 == null && obj2 == null)
                return true;
            // If one is null and not the other, they are not "reference equal"
            if (obj1 != null && obj2 == null || obj1 == null && obj2 != null)
                return false;
            // Do actual reference equality check on non-null objects
            if (System.Object.ReferenceEquals(obj1, obj2))
                return true;
            return false;
        }
        
        /// <summary>
        /// Requires the exact same runtime type, so a derived instance never equals a base instance
        /// even when the shared fields match.
        /// </summary>
        public static bool TypesEqual(object obj1, object obj2)
        {
            System.Type obj1Type = obj1.GetType();
            System.Type obj2Type = obj2.GetType();
        
            if (obj1Type != obj2Type)
                return false;
            return true;
        }
        
        /// <summary>
        /// GetFields() returns only public fields, static ones included, so private and protected
        /// state never affects the result.
        /// </summary>
        public static bool FieldsEqual(object obj1, object obj2)
        {
            if (!TypesEqual(obj1, obj2))
            {
                QuestInfoDebug.Log("Types not equal: {0} {1}", obj1.GetType().ToString(), obj2.GetType().ToString());
                return false;
            }
            FieldInfo[] fieldInfoArray = obj1.GetType().GetFields();

            foreach (FieldInfo fieldInfo in fieldInfoArray)
            {
                object fieldValue1 = fieldInfo.GetValue(obj1);
                object fieldValue2 = fieldInfo.GetValue(obj2);

                // NOTE: If both are null we should move on (Allow for null strings, numbers, etc.)
                if (fieldValue1 == null && fieldValue2 == null)
                    continue;
                
                // If one is null and the other is not - they are not equal
                if (fieldValue1 == null && fieldValue2 != null || fieldValue1 != null && fieldValue2 == null)
                {
                    QuestInfoDebug.Log("{0} does not pass null equality check {1} | {2}", fieldInfo.Name, fieldValue1 == null, fieldValue2 == null);
                    return false;
                }
                    
                // Arrays and List<T> both implement IList and take this path: the two enumerators
                // advance together, and each pair is compared with Equals.
                if (fieldValue1 is IList && fieldValue2 is IList)
                {
                    IEnumerator enum1 = ((IList)fieldValue1).GetEnumerator();
                    IEnumerator enum2 = ((IList)fieldValue2).GetEnumerator();

                    bool t1 = false;
                    bool t2 = false;
                    int index = 0;
                    do
                    {
                        t1 = enum1.MoveNext();
                        t2 = enum2.MoveNext();
                        // Stops as soon as either list runs out; the check after the loop tells
                        // whether both ran out together.
                        if (!t1 || !t2)
                            break;
                        object val1 = enum1.Current;
                        object val2 = enum2.Current;
                    
                        // NOTE: If both are null we should move on (Allow for null strings, numbers, etc.)
                        if (val1 == null && val2 == null)
                        {
                            continue;
                        }
                        else if (val1 == null && val2 != null || !val1.Equals(val2))
                        {
                            QuestInfoDebug.Log("{0} does not pass sequence equals check on index {1} {2} | {3}", fieldInfo.Name, index, val1, val2);
                            return false;
                        }
                        ++index;
                    } while (true);
                    
                    // If the length of the list is different, we must skip out due to an improper length
                    if (t1 != t2)
                    {
                        QuestInfoDebug.Log("{0} does not pass length equals", fieldInfo.Name);
                        return false;
                    }
                }
                else if (!fieldValue1.Equals(fieldValue2))
                {
                    // Non-list values use their own Equals, so boxed numbers and strings compare
                    // by value, while classes without an Equals override compare by reference.
                    QuestInfoDebug.Log("{0} does not pass equals check on field {1} | {2}", fieldInfo.Name, fieldValue1, fieldValue2);
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// Compares each public property by its ToString text, so values match whenever they print
        /// the same, and two instances of a class without a ToString override always match because
        /// both print the type name. Unlike FieldsEqual, it logs nothing on a type mismatch.
        /// </summary>
        public static bool PropertiesEqual(object obj1, object obj2)
        {
            if (!TypesEqual(obj1, obj2))
                return false;
            
            PropertyInfo[] propertyInfoArray = obj1.GetType().GetProperties();
            
            foreach (PropertyInfo propertyInfo in propertyInfoArray)
            {
                object propertyValue1 = propertyInfo.GetValue(obj1, null);
                object propertyValue2 = propertyInfo.GetValue(obj2, null);

                // NOTE: If both are null we should move on (Allow for null strings, numbers, etc.)
                if (propertyValue1 == null && propertyValue2 == null)
                    continue;
                
                // If one is null and the other is not - they are not equal
                if (propertyValue1 == null && propertyValue2 != null || propertyValue1 != null && propertyValue2 == null)
                {
                    QuestInfoDebug.Log("{0} does not pass null equality check {1} | {2}", propertyInfo.Name, propertyValue1 == null, propertyValue2 == null);
                    return false;
                }
                
                if (!propertyValue1.ToString().Equals(propertyValue2.ToString()))
                {
                    QuestInfoDebug.Log("{0} does not pass equals check on property {1} | {2}", propertyInfo.Name, propertyValue1.ToString(), propertyValue2.ToString());
                    return false;
                }
            }

            return true;
        }        
    }
    
    /// <summary>
    /// Full comparer that checks fields first, then properties, each stopping at the first
    /// mismatch.
    /// </summary>
    public class QuestDataEquality : IEqualityComparer<BaseQuest>
    {
        public bool Equals(BaseQuest obj1, BaseQuest obj2)
        {
            // Logs before any check, so every comparison appears in the quest log, same-instance
            // ones included.
            QuestInfoDebug.Log("Checking equals on type: {0} instance id {1} vs {2}", obj1.GetType().ToString(), obj1.questInstanceId, obj2.questInstanceId);
            
            if (System.Object.ReferenceEquals(obj1, obj2))
                return true;
            
            return EqualityHelper.FieldsEqual(obj1, obj2) && EqualityHelper.PropertiesEqual(obj1, obj2);
        }

        public int GetHashCode(BaseQuest obj)
        {
            // Hashes by questInstanceId alone, a public member that Equals also compares.
            return obj.questInstanceId.GetHashCode();
        }
    }

    /// <summary>
    /// Lighter comparer that checks the runtime type and public fields, ignoring properties.
    /// </summary>
    public class QuestPropertiesDataEquality : IEqualityComparer<BaseQuestProperties>
    {
        public bool Equals(BaseQuestProperties obj1, BaseQuestProperties obj2)
        {
            if (System.Object.ReferenceEquals(obj1, obj2))
                return true;
            
            return EqualityHelper.FieldsEqual(obj1, obj2);
        }

        public int GetHashCode(BaseQuestProperties obj)
        {
            // Delegates to the object's own GetHashCode rather than to the compared fields.
            return obj.GetHashCode();
        }
    }    
}
