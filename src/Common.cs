/*
 * Gathers static helpers that mostly report failure through their return value: an empty string
 * means success, any other text is the error (often an exception's full text), and results come
 * back through out parameters. Settings are read from the application's config file and, on
 * request, from an appsettings.json that is parsed once and kept in a static field. Spreadsheets
 * are read with EPPlus into a DataTable of generic "Column n" columns, which the header variant
 * then renames from the first row, and a DataTable can be written back to workbook bytes or a
 * file. The rest checks phone numbers, names, ID numbers, birthdays and passwords against fixed
 * patterns, detects image types from leading bytes using a shared, extendable signature table, and
 * supplies small string, Guid and reflection helpers, with ObjToString used across them to turn
 * null into an empty string.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using OfficeOpenXml;

namespace RALDAZA
{
    /// <summary>
    /// Holds the settings, DataRow, reflection, expression-labelling, XML, Excel and validation
    /// helpers; every member is static and several are extension methods, so they apply to any
    /// string, DataRow, dictionary or object in scope.
    /// </summary>
    public static class Common
    {
        #region Settings

        const int defaultWidth = 800;

        public static bool IsDebugging = false;

        /// <summary>
        /// Looks the key up in ConfigurationManager.AppSettings. On success it returns "" and sets
        /// value; otherwise value stays empty and the result names the cause: an empty or
        /// whitespace key, a missing collection, a missing key, or the text of an exception thrown
        /// while the config is read. A key present with an empty value counts as success with value
        /// "".
        /// </summary>
        public static string GetSetting(string key, out string value)
        {
            string Res = "";
            value = string.Empty;

            try
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    return "key is null or empty @GetSetting";
                }

                NameValueCollection appSettings = ConfigurationManager.AppSettings;

                if (appSettings == null)
                {
                    return "ConfigurationManager.AppSettings is null";
                }

                if (appSettings[key] == null)
                {
                    return $"ConfigurationManager.AppSettings[key] is null (key: {key})";
                }

                value = appSettings[key].ToString();
            }
            catch (Exception ex)
            {
                Res = ex.ToString();
            }

            return Res;
        }

        /// <summary>
        /// Parsed appsettings.json, loaded on the first JSON lookup; once a parse succeeds it is
        /// reused by every later call, so edits to the file after that are not seen until the
        /// process restarts.
        /// </summary>
        static JObject jsonSettingsValue;
        /// <summary>
        /// Returns the config value when GetSetting succeeds, otherwise defaultValue, or, with
        /// isGetJsonSetting, the value found in appsettings.json. Any failure message triggers the
        /// fallback, but a key present with an empty value does not, so "" can come back instead of
        /// defaultValue. Example: "Smtp:Host" missing from AppSettings with isGetJsonSetting true
        /// is looked up as the JSON path "Smtp.Host".
        /// </summary>
        public static string GetSettingWithDefault(string key, string defaultValue, bool isGetJsonSetting = false)
        {
            var valueRes = string.Empty;
            var res = Common.GetSetting(key, out valueRes);

            if (res.Length > 0)
            {
                if (!isGetJsonSetting)
                {
                    return defaultValue;
                }
                else
                {
                    return GetJsonSetting(key, defaultValue);
                }
            }

            return valueRes;
        }

        static string GetJsonSetting(string key, string defaultValue)
        {
            try
            {
                if (jsonSettingsValue == null)
                {
                    // The path is built from the process's current working directory, not the
                    // folder of the assembly, so it depends on where the process was started.
                    var pathToJsonFile = Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json");
                    if (!File.Exists(pathToJsonFile))
                    {
                        jsonSettingsValue = JObject.Parse("");
                        return "";
                    }
                    else
                    {
                        jsonSettingsValue = JObject.Parse(File.ReadAllText(pathToJsonFile));
                    }
                }

                if (jsonSettingsValue.IsEmpty())
                {
                    return defaultValue;
                }

                // Colons become dots so a key in the colon-separated form walks nested JSON
                // objects: "Logging:Level" selects the Level property inside the Logging object. A
                // token that is itself an object or array comes back as its JSON text through
                // ObjToString.
                key = key.Replace(":", ".");

                // A missing token gives defaultValue, as does a file that cannot be read or parsed.
                return jsonSettingsValue.SelectToken(key)?.ObjToString() ?? defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
        #endregion Settings

        #region DataRow

        /// <summary>
        /// Extension returning the cell's text, or defaultvalue only when reading the column fails,
        /// such as for an unknown column name or a null row. A database null converts to "" and so
        /// does not get the default.
        /// </summary>
        public static string GetValue(this DataRow dr, string HeaderName, string defaultvalue = "")
        {
            var value = string.Empty;

            if (GetValueFromDataRow(dr, HeaderName, out value).Length > 0)
            {
                return defaultvalue;
            }

            return value;
        }

        /// <summary>
        /// Reads dr[HeaderName] as text; returns "" with value set, or the exception text with
        /// value left empty.
        /// </summary>
        public static string GetValueFromDataRow(DataRow dr, string HeaderName, out string value)
        {
            value = "";

            try
            {
                value = dr[HeaderName].ToString();
            }
            catch (Exception EX)
            {
                return EX.ToString();
            }

            return "";
        }

        #endregion DataRow

        #region Dictionary<K, T>

        /// <summary>
        /// Mapping Key with Dictionary. Output is Dictionary.Values[Key]
        /// </summary>
        public static string GetMapping(this IDictionary<string, string> dic, string key, bool bToLower = true)
        {
            // With bToLower the lookup uses the lowercased key, so the dictionary is expected to
            // hold lowercase keys; a miss returns the key unchanged in its original case. Example:
            // {"abc": "X"} maps "ABC" to "X" and "Other" to "Other". With bToLower a null key
            // throws on ToLower.
            var mappingKey = bToLower ? key.ToLower() : key;

            if (!dic.ContainsKey(mappingKey))
            {
                return key;
            }

            return dic[mappingKey];
        }

        #endregion Dictionary<K, T>

        #region HasPublicConstField, HasPublicConstValue, GetPublicConstValues

        /// <summary>
        /// Compares the name case-insensitively against every public static field of the type,
        /// which covers readonly and ordinary static fields as well as constants. A null type or
        /// field name ends in the catch and gives false.
        /// </summary>
        public static bool HasPublicConstField(Type type, string field)
        {
            try
            {
                field = field.ToLower();

                foreach (var prop in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (prop != null)
                    {
                        if (field == prop.Name.ToLower())
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Matches on the text form of the value, so 5 is found when any public static field's
        /// value prints as "5", whatever the field's type. If the values cannot be read, the answer
        /// is false.
        /// </summary>
        public static bool HasPublicConstValue(Type type, int value)
        {
            List<string> values = null;
            if (GetPublicConstValues(type, out values).Length > 0)
            {
                return false;
            }

            return values.Contains(value.ToString());
        }

        /// <summary>
        /// Collects the ToString text of every public static field's value in the order reflection
        /// returns them, keeping duplicates; getLowercase lowercases each. If any read fails (a
        /// field holding null throws on ToString, for example) the list is set to null and the
        /// exception text is returned, so callers must check the result before using values.
        /// </summary>
        public static string GetPublicConstValues(Type type, out List<string> values, bool getLowercase = false)
        {
            var Res = "";
            values = new List<string>();

            try
            {
                foreach (var prop in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    var value = prop.GetValue(null);
                    if (getLowercase)
                    {
                        values.Add(value.ToString().ToLower()); 
                    }
                    else
                    {
                        values.Add(value.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                values.Clear();
                values = null;
                Res = ex.ToString();
            }

            return Res;
        }
        #endregion HasPublicConstField, HasPublicConstValue, GetPublicConstValues

        #region  CopyObjectPropertyData
        /// <summary>
        /// Copies each public property of T1 onto the writable property of the same name on T2,
        /// using the declared generic types rather than the runtime types of the objects.
        /// exceptProperties lists names to skip, separated by '|' and matched case-sensitively,
        /// e.g. "Id|CreatedOn". Properties with no counterpart, or only a read-only one, are passed
        /// over. The first failure, such as a type that does not fit, stops the loop; properties
        /// already copied stay copied and the result is the exception text followed by " @" and the
        /// property name.
        /// </summary>
        public static string CopyObjectPropertyData<T1, T2>(T1 obj1, T2 obj2, string exceptProperties = null) where T1 : class
        {
            var res = "";
            var moreerror = "";
            string[] arrExceptProperties = null;

            if (!string.IsNullOrWhiteSpace(exceptProperties))
            {
                arrExceptProperties = exceptProperties.Split('|');
            }

            try
            {
                foreach (var property in typeof(T1).GetProperties())
                {
                    moreerror = property.Name;
                    if (arrExceptProperties == null || !arrExceptProperties.Contains(moreerror))
                    {
                        var prop = typeof(T2).GetProperty(moreerror);
                        if (prop != null && prop.CanWrite)
                        {
                            prop.SetValue(obj2, property.GetValue(obj1, null), null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                res = ex.ToString() + " @" + moreerror;
            }

            return res;
        }
        #endregion CopyObjectPropertyData

        #region DoEx
        /// <summary>
        /// Runs the lambda with null as its argument; the lambda is expected to return an error
        /// string, and an empty one is returned as is. A non-empty error gets a label chosen by the
        /// parameter name's first letter: 'f' cuts the body's text just before the first place the
        /// rest of the name occurs, 's' plus a number keeps that many characters of the body's
        /// text, and any other name renders the body through DoExGetValue with current argument
        /// values. An exception thrown anywhere, including by the called code, is returned as its
        /// text instead.
        /// </summary>
        public static string DoEx(Expression<Func<object, string>> expression)
        {
            string moreerror = "";
            try
            {
                // Compile builds a new delegate on every call before it is invoked.
                moreerror = expression.Compile().Invoke(null);
                if (moreerror.Length > 0)
                {
                    var paramName = expression.Parameters[0].Name;
                    string funName = expression.Body.ToString();
                    int index = -1;


                    switch (paramName[0])
                    {
                        case 'f':
                            index = funName.IndexOf(paramName.ToString().Substring(1));
                            if (index >= 0)
                            {
                                funName = funName.Substring(0, index >= 0 ? index : funName.Length - 1) + "...";
                            }
                            break;
                        case 's':
                            // The digits after 's' must parse as an int, or the exception text
                            // replaces the error. Example: with s10 and a body text of "Run()" (5
                            // characters) the cut keeps length - 1 = 4 characters, giving
                            // "Run(...", while a 30-character body keeps its first 10 characters
                            // plus "...".
                            index = int.Parse(paramName.Substring(1));
                            funName = funName.Substring(0, index < funName.Length ? index : funName.Length - 1) + "...";
                            break;
                        default:
                            funName = DoExGetValue(expression.Body).ToString();
                            break;
                    }

                    // Example result: "ERROR AT [Ns.Store.Save(id = 5)]. ERROR CONTENT: " followed
                    // by the error text the lambda returned.
                    moreerror = $"ERROR AT [{funName}]. ERROR CONTENT: {moreerror}";
                }
            }
            catch (Exception ex)
            {
                moreerror = ex.ToString();
            }

            return moreerror;
        }

        /// <summary>
        /// Renders an expression node as text for DoEx labels, recursing into arguments: a constant
        /// prints its value, a method call prints "Type.Method(args)" or, for an extension method,
        /// "args.Type.Method()", an anonymous object prints "new { A = 1, B = 2 }", and a member
        /// access is evaluated now. Any other node kind gives "?", and a failure while rendering
        /// returns the exception text in place of the label.
        /// </summary>
        static string DoExGetValue(object o)
        {
            try
            {
                if (o is ConstantExpression)
                {
                    return ((ConstantExpression)o).Value.ToString();
                }
                else if (o is MethodCallExpression)
                {
                    MethodCallExpression call = o as MethodCallExpression;
                    MethodInfo method = call.Method;
                    var funName = $"{method.DeclaringType.FullName}.{method.Name}";

                    var arg = "";
                    foreach (var arg1 in call.Arguments)
                    {
                        arg += DoExGetValue(arg1) + "; ";
                    }

                    // A call with no arguments shows "?" between the parentheses, as in
                    // "Ns.Jobs.Run(?)".
                    if (arg.Length == 0)
                    {
                        arg = "?";
                    }
                    else
                    {
                        arg = arg.TrimEnd(';', ' ');
                    }

                    // For an extension method all arguments, the extended object included, are
                    // joined with "; " in front of the name.
                    if (method.IsDefined(typeof(System.Runtime.CompilerServices.ExtensionAttribute), false))
                    {
                        return $"{arg}.{funName}()";
                    }
                    else
                    {
                        return $"{funName}({arg})";
                    }
                }
                else if (o is NewExpression)
                {
                    ReadOnlyCollection<Expression> args = ((NewExpression)o).Arguments;
                    var moreerror = "";
                    for (int i = 0; i < args.Count; i++)
                    {
                        var member = ((NewExpression)o).Members[i];
                        var argValue = DoExGetValue(args[i]);
                        // An argument that already rendered as "name = value" (a field, including
                        // a captured local) is kept as is; anything else gets the anonymous
                        // member's name. Example: new { Id = 5 } gives "Id = 5", and new { id }
                        // with a captured id of 5 also gives "id = 5".
                        if (argValue.IndexOf("=") < 0)
                        {
                            moreerror = moreerror + $"{member.Name} = {argValue}" + ", ";
                        }
                        else
                        {
                            moreerror = moreerror + argValue + ", ";
                        }
                    }

                    return "new { " + moreerror.TrimEnd(',', ' ') + " }";
                }
                else if (o is MemberExpression)
                {
                    MemberExpression member = o as MemberExpression;
                    // The member is compiled into a parameterless lambda and invoked, so a
                    // property getter runs again here and a null value prints as "null". Captured
                    // locals are fields of the closure class, so they show as "name = value".
                    var val = Expression.Lambda(Expression.Convert(member, typeof(object))).Compile().DynamicInvoke() ?? "null";
                    if (member.Member is System.Reflection.FieldInfo)
                    {
                        return $"{member.Member.Name} = {val}";
                    }
                    return val.ToString();
                }
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
            return "?";
        }
        #endregion DoEx

        #region XML
        /// <summary>
        /// Serializes obj with an XmlSerializer for its runtime type into memory, loads that into
        /// an XmlDocument and saves it to fullPath, replacing an existing file. Returns "" or the
        /// error text; a null obj is rejected before any work.
        /// </summary>
        public static string ObjectToFile<T>(T obj, string fullPath)
        {
            var res = "";

            if (obj == null)
            {
                return "Error: obj is null @Common.ObjectToFile";
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities referenced by
                // the XML.
                doc.XmlResolver = null;
                XmlSerializer xmlSerializer = new XmlSerializer(obj.GetType());
                using (MemoryStream xmlStream = new MemoryStream())
                {
                    xmlSerializer.Serialize(xmlStream, obj);
                    // Rewinds the stream so Load reads the XML just written; left at the end, Load
                    // would find no content and throw.
                    xmlStream.Position = 0;
                    doc.Load(xmlStream);
                    doc.Save(fullPath);

                    xmlStream.Close();
                }
            }
            catch (Exception ex)
            {
                res = ex.ToString();
            }

            return res;
        }

        /// <summary>
        /// Loads the file into an XmlDocument, then deserializes its text as T. value is default(T)
        /// whenever the result is not "", and a null or empty path is rejected before any file
        /// access.
        /// </summary>
        public static string FileToObject<T>(string fullPath, out T value)
        {
            var res = "";
            value = default(T);

            if (string.IsNullOrEmpty(fullPath))
            {
                return "Error: fullPath is null or empty @Common.FileToObject";
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(fullPath);
                using (StringReader stringReader = new StringReader(doc.OuterXml))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                    using (XmlReader xmlReader = new XmlTextReader(stringReader) { XmlResolver = null })
                    {
                        value = (T)xmlSerializer.Deserialize(xmlReader);
                        xmlReader.Close();
                    }
                    stringReader.Close();
                }
            }
            catch (Exception ex)
            {
                res = ex.ToString();
            }

            return res;
        }

        #endregion XML

        #region Excel
        /// <summary>
        /// Reads the first sheet of an .xlsx stream through GetDataTableFromXlsx, keeping the
        /// sheet's first row as ordinary data under the names "Column 1", "Column 2" and so on.
        /// </summary>
        public static string GetDataTableFromExcelFile(Stream fileStream, out DataTable dt)
        {
            string msg = "";
            dt = null;

            msg = GetDataTableFromXlsx(fileStream, out dt);

            if (msg.Length > 0)
            {
                return msg;
            }      

            return msg;
        }

        /// <summary>
        /// Like GetDataTableFromExcelFile, but the first sheet row supplies the column names and
        /// the remaining rows become the data. On a duplicate header the message is returned while
        /// dt still holds the raw table with generic column names.
        /// </summary>
        public static string GetDataTableFromExcelFileWithHeader(Stream fileStream, out DataTable dt)
        {
            string msg = "";
            dt = null;

            msg = GetDataTableFromXlsx(fileStream, out dt);

            if (msg.Length > 0)
            {
                return msg;
            }

            DataTable dt2 = new DataTable();

            // The first sheet row becomes the column names; a duplicate header is returned as a
            // message. Row 0 always exists, because the empty-sheet check in GetDataTableFromXlsx
            // returns before any rows are added.
            foreach (var header in dt.Rows[0].ItemArray)
            {
                // Names are compared through DataColumnCollection, which ignores case, so "Name"
                // and "name" count as a duplicate.
                if (dt2.Columns.Contains(header.ToString()))
                {
                    return "Tiêu đề cột bị trùng: " + header;
                }
                dt2.Columns.Add(header.ToString());
            }

            // Starts at 1 to skip the header row; each row's values are copied in column order,
            // which fits because dt2 has exactly as many columns as dt.
            for (int i = 1; i < dt.Rows.Count; i++)
            {
                dt2.Rows.Add(dt.Rows[i].ItemArray);
            }

            dt = dt2;

            return msg;
        }

        /// <summary>
        /// Opens the file at fullPath and reads the first worksheet into dt, one column per sheet
        /// column ("Column 1" up to the last used column) and one row per sheet row from row 1.
        /// Unlike the stream overload, dt is an empty table rather than null when the sheet is
        /// empty. On an exception dt is reset to an empty table and the message ends with the row
        /// and column counters.
        /// </summary>
        public static string GetDataTableFromXlsx(string fullPath, out DataTable dt)
        {
            var msg = "";
            dt = new DataTable();
            int row = 1,col = 1;

            try
            {
                #region Exist File
                FileInfo file = new FileInfo(fullPath);
                if (!file.Exists)
                {
                    return "File không tồn tại: " + fullPath;
                }
                #endregion

                using (var excel = new ExcelPackage())
                {
                    // open the workbook file
                    using (var fileStream = File.Open(fullPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
                    {
                        excel.Load(fileStream);
                    }

                    /// Read the XLSX into a Datatable
                    ExcelWorksheet workSheet = excel.Workbook?.Worksheets?.First();

                    // Dimension is null for a sheet with no cells, which the null-conditional
                    // chain turns into 0 and the empty-sheet message. Worksheets.First throws when
                    // the workbook has no sheets, which lands in the catch.
                    var sheetCols = workSheet?.Dimension?.End?.Column ?? 0;
                    if (sheetCols < 1)
                    {
                        return "Sheet đầu tiên trống";
                    }

                    dt = new DataTable();

                    // Actually read the Excel File into the DataTable
                    for (col = 1; col <= sheetCols; col++)
                    {
                        dt.Columns.Add($"Column {col}");
                    }

                    // Loop through the Worksheet rows.
                    for (row = 1; row <= workSheet.Dimension.End.Row; row++)
                    {
                        // The range covers column 1 to the last used column; each value is placed
                        // by its own column number rather than its position in the loop, so
                        // columns the loop does not visit stay DBNull.
                        var wsRow = workSheet.Cells[row, 1, row, workSheet.Dimension.End.Column];
                        DataRow newRow = dt.Rows.Add();

                        foreach (var cell in wsRow)
                        {
                            col = 1;
                            var format = cell.Style.Numberformat.Format;
                            var cellvalue = cell.Value;

                            #region Define Date Type: 08/07/2023
                            // A number format containing "yy" marks a date cell. Serial numbers
                            // convert through FromOADate, so 45000 becomes 15/03/2023; DateTime
                            // values are used directly; other values are parsed as dd/MM/yyyy text
                            // and left unchanged if that fails. A date is stored as text in
                            // dd/MM/yyyy form, dropping any time, and the "/" in that format is
                            // the current culture's date separator.
                            if (format.Contains("yyyy") || format.Contains("yy"))
                            {
                                var dateval = cell.Value;
                                DateTime dt2 = DateTime.MinValue;

                                if (dateval is double)
                                {
                                    dt2 = DateTime.FromOADate((double)dateval);
                                }
                                else if (dateval is DateTime)
                                {
                                    dt2 = (DateTime)dateval;
                                }
                                else
                                {
                                    try
                                    {
                                        dt2 = DateTime.ParseExact(dateval.ObjToString().Trim(), "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    catch { };
                                }

                                if (dt2 != DateTime.MinValue)
                                {
                                    cellvalue = dt2.ToString("dd/MM/yyyy");
                                }
                            }
                            #endregion

                            // Sheet columns are 1-based, DataTable columns 0-based.
                            newRow[cell.Start.Column - 1] = cellvalue;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                dt = new DataTable();
                msg = exp.ToString() + $" @Row-Col: #{row}-{col}";
            }

            return msg;
        }

        // Read XLSX to DataTable
        public static string GetDataTableFromXlsx(Stream fileStream, out DataTable dt)
        {
            string msg = "";
            dt = null;
            int col = 1, row = 1;

            try
            {
                using (var excel = new ExcelPackage(fileStream))
                {
                    /// Read the XLSX into a Datatable
                    ExcelWorksheet workSheet = excel.Workbook?.Worksheets?.First();

                    var sheetCols = workSheet?.Dimension?.End?.Column ?? 0;
                    if (sheetCols < 1)
                    {
                        // dt is still null here, unlike the path overload's empty table, so
                        // callers must check the message before touching dt.
                        return "Sheet đầu tiên trống";
                    }

                    dt = new DataTable();

                    // Actually read the Excel File into the DataTable
                    for (col = 1; col <= sheetCols; col++)
                    {
                        dt.Columns.Add($"Column {col}");
                    }

                    // Loop through the Worksheet rows.
                    for (row = 1; row <= workSheet.Dimension.End.Row; row++)
                    {
                        var wsRow = workSheet.Cells[row, 1, row, workSheet.Dimension.End.Column];
                        DataRow newRow = dt.Rows.Add();

                        foreach (var cell in wsRow)
                        {
                            col = 1;
                            var format = cell.Style.Numberformat.Format;
                            var cellvalue = cell.Value;

                            #region Define Date Type: 08/07/2023
                            // Same date handling as the path overload, except that an empty
                            // date-formatted cell keeps a null value instead of going through the
                            // text parse.
                            if (format.Contains("yyyy") || format.Contains("yy"))
                            {
                                var dateval = cell.Value;
                                DateTime dt2 = DateTime.MinValue;

                                if (dateval is double)
                                {
                                    dt2 = DateTime.FromOADate((double)dateval);
                                }
                                else if (dateval is DateTime)
                                {
                                    dt2 = (DateTime)dateval;
                                }
                                else
                                {
                                    if (dateval == null)
                                    {
                                        cellvalue = null;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            dt2 = DateTime.ParseExact(dateval.ObjToString().Trim(), "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }

                                if (dt2 != DateTime.MinValue)
                                {
                                    cellvalue = dt2.ToString("dd/MM/yyyy");
                                }
                            }
                            #endregion

                            newRow[cell.Start.Column - 1] = cellvalue;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                dt = new DataTable();
                msg = exp.ToString() + $" @Row-Col: #{row}-{col}";
            }

            return msg;
        }

        /// <summary>
        /// Builds the workbook bytes with the overload below and writes them to fullPath, replacing
        /// any existing file; the file is not touched when building fails.
        /// </summary>
        public static string SaveDataTableToExcelFile(DataTable dt, string fullPath)
        {
            var msg = SaveDataTableToExcelFile(dt, out var excelData);
            if (msg.Length > 0)
            {
                return msg;
            }

            try
            {
                File.WriteAllBytes(fullPath, excelData);
            }
            catch (Exception ex)
            {
                msg = ex.ToString();
            }

            return msg;
        }

        /// <summary>out byte[] excelData
        /// Step1: call this method to get excelData;
        /// Step2: File.WriteAllBytes(path (and filename), excelData);
        /// </summary>
        public static string SaveDataTableToExcelFile(DataTable dt, out byte[] excelData)
        {
            var res = "";

            // Get a workbook and add a worksheet and set the name
            excelData = null;

            // A table with columns but no rows is rejected too, so no header-only workbook is
            // produced.
            if (dt == null || dt.Rows.Count == 0)
            {
                return "DataTable rỗng hoặc không có dữ liệu";
            }

            int row = 1; // first row is header in excel file

            try
            {
                using ExcelPackage excel = new ExcelPackage();
                int Cols = dt.Columns.Count;
                // Worksheets.Add rejects an empty name, so a table without a name (a plain new
                // DataTable()) gets the sheet name "Sheet1".
                var workSheet = excel.Workbook.Worksheets.Add(string.IsNullOrEmpty(dt.TableName) ? "Sheet1" : dt.TableName);
                // Width per column in characters, starting at header length + 1 and growing to the
                // longest value's text length + 1. Example: header "Name" starts at 5, a value
                // "Nguyen" (6 characters) raises it to 7, while "Alice" (5) leaves it at 5.
                int[] colSize = new int[Cols];

                // Add the header row to the spreadsheet
                for (int c = 0; c < Cols; c++)
                {
                    DataColumn column = dt.Columns[c];
                    workSheet.Cells[row, c + 1].Value = column.ColumnName;
                    colSize[c] = column.ColumnName.Length + 1;
                }

                row++;
                // Add the data rows in the spreadsheet
                foreach (DataRow datarow in dt.Rows)
                {
                    for (int colOffset = 0; colOffset < Cols; colOffset++)
                    {
                        var val = datarow[colOffset];
                        // Values are written as objects of their own types, so numbers and dates
                        // keep their type in the sheet; the width is measured on their ObjToString
                        // text.
                        workSheet.Cells[row, colOffset + 1].Value = val;

                        if (val != null && val.ObjToString().Length > colSize[colOffset])
                        {
                            colSize[colOffset] = val.ObjToString().Length + 1;
                        }
                    }
                    row++;
                }

                for (int c = 0; c < Cols; c++)
                {
                    workSheet.Column(c + 1).Width = colSize[c];
                }

                // excelData stays null whenever res is not empty.
                excelData = excel.GetAsByteArray();
            }
            catch (Exception ex)
            {
                res = ex.ToString();
            }
 
            return res;
        }
        #endregion Excel

        /// <summary>
        /// Returns an HTML fragment (with &lt;b&gt;) giving the start time and the uptime as
        /// day-hour:min without zero padding. Example: a start 2 days, 3 hours and 5 minutes ago
        /// gives "&lt;b&gt;2-3:5&lt;/b&gt;". Both times are local, as DateTime.Now is used.
        /// </summary>
        public static string GetSystemStartupTimeInfo(DateTime SystemStartupTime)
        {
            var uptime = DateTime.Now - SystemStartupTime;
            return $"SystemStartupTime: {SystemStartupTime.ToString("HH:mm:ss dd/MM/yy")} (Total uptime: <b>{uptime.Days}-{uptime.Hours}:{uptime.Minutes}</b> day-hour:min)";
        }

        /// <summary>
        /// Disposes the table and puts a new empty table in the caller's variable, so afterwards
        /// the reference no longer points at the disposed object; a null variable is left null.
        /// </summary>
        public static void Release(ref DataTable dtbData)
        {
            if (dtbData == null)
            {
                return;
            }

            dtbData.Dispose();
            dtbData = new DataTable();
        }

        #region Validate phone number & email

        public static string ValidatePhoneNumber(string value)
        {
            return ValidatePhoneNumber(value, out _, TypeMessage.TM);
        }

        /// <summary>
        /// Tries the mobile pattern first, then the fixed-line one; when both fail the fixed-line
        /// message is the one returned. On success AcceptedPhoneNumber holds the cleaned number in
        /// its leading-0 form.
        /// </summary>
        public static string ValidatePhoneNumber(string value, out string AcceptedPhoneNumber, TypeMessage tm = TypeMessage.TM)
        {
            AcceptedPhoneNumber = "";

            if (string.IsNullOrWhiteSpace(value))
            {
                return "Số điện thoại không được để trống.";
            }

            var res = ValidateMobilePhoneNumber(value, out AcceptedPhoneNumber, tm);
            if (res.Length > 0)
            {
                res = ValidateFixPhoneNumber(value, out AcceptedPhoneNumber, tm);
            }

            return res;
        }

        public static string ValidateMobilePhoneNumber(string value)
        {
            return ValidateMobilePhoneNumber(value, out _, TypeMessage.TM);
        }

        public static string ValidateMobilePhoneNumber(string value, out string AcceptedPhoneNumber, TypeMessage tm = TypeMessage.TM)
        {
            AcceptedPhoneNumber = "";

            if (string.IsNullOrWhiteSpace(value))
            {
                return "Số điện thoại không được để trống.";
            }

            // Matched against the cleaned number: 0 (or 84 with an optional +), then 3, 5, 7, 8 or
            // 9, then exactly 8 digits, 10 digits in the 0 form. Example: "+84 912-345-678" cleans
            // to "0912345678" and passes.
            var pattern = @"^(0|\+{0,1}84)([35789])(\d){8}$";
            var cleanPhone = CleanPhone(value);

            if (!Regex.IsMatch(cleanPhone, pattern))
            {
                // Any tm other than the enum's default value gives the short message; the default
                // value gives the long one that repeats the input.
                if (tm != default(TypeMessage))
                {
                    return "Số điện thoại không hợp lệ. Vui lòng kiểm tra lại !";
                }
                else
                {
                    return $"{value} không phải là Số điện thoại hợp lệ. Số điện thoại di động hợp lệ chỉ gồm các chữ số từ 0 đến 9, bắt đầu bởi các đầu số 03, 05, 07, 08 hoặc 09 và dài đúng 10 chữ số.";
                }
            }

            AcceptedPhoneNumber = cleanPhone;

            return "";
        }

        public static string ValidateFixPhoneNumber(string value)
        {
            return ValidateFixPhoneNumber(value, out _, TypeMessage.TM);
        }

        public static string ValidateFixPhoneNumber(string value, out string AcceptedPhoneNumber, TypeMessage tm = TypeMessage.TM)
        {
            AcceptedPhoneNumber = "";

            if (string.IsNullOrWhiteSpace(value))
            {
                return "Số điện thoại không được để trống.";
            }

            // After 0 (or 84 with an optional +) and 2: either 4 or 8 followed by 7 or 8 digits,
            // or one of the listed two-digit area codes followed by 6 or 7 digits, 10 or 11 digits
            // in all. Example: "(028) 3823.4567" cleans to "02838234567", which is 0, 2, 8 and 8
            // more digits, so it passes.
            var pattern = @"^(0|\+{0,1}84)2([48](\d){7,8}|(0[3-9]|1[0-9]|2[0-25-9]|3[2-9]|5[124-9]|6[0-39]|7[0-7]|9[0-4679])(\d){6,7})$";
            var cleanPhone = CleanPhone(value);

            if (Regex.Matches(cleanPhone, pattern).Count == 0)
            {
                if (tm != default(TypeMessage))
                {
                    return "Số điện thoại không hợp lệ. Vui lòng kiểm tra lại !";
                }
                else
                {
                    return $"{value} không phải là Số điện thoại hợp lệ. Bạn vui lòng nhập Số điện thoại với các đầu số của các mạng, đầu số cố định, chỉ gồm các chữ số từ 0 đến 9 và dài từ 10 đến 11 chữ số.";
                }
            }

            AcceptedPhoneNumber = cleanPhone;

            return "";
        }

        /// <summary>
        /// Strips parentheses, commas, dots, spaces and hyphens (the character class lists each of
        /// them), then rewrites a leading "+84" or "84" to "0". Example: "+84 (91) 234-5678"
        /// becomes "0912345678". Any number that begins with 84 is rewritten the same way. Null or
        /// empty input is returned unchanged.
        /// </summary>
        public static string CleanPhone(this string phone)
        {
            if (string.IsNullOrEmpty(phone))
            {
                return phone;
            }

            phone = Regex.Replace(phone, "[(,),., ,-]", "");

            if (phone.StartsWith("+84"))
            {
                return $"0{phone.Substring(3)}";
            }

            if (phone.StartsWith("84"))
            {
                return $"0{phone.Substring(2)}";
            }

            return phone;
        }

        /// <summary>
        /// Accepts 1 to 50 characters made of letters of any script, spaces, dots, apostrophes and
        /// hyphens. Letters written with separate combining marks (decomposed form) do not match
        /// \p{L}, so such input fails even though it looks valid. A null value throws rather than
        /// returning a message.
        /// </summary>
        public static string ValidatePersonName(string value, TypeMessage tm = TypeMessage.TM)
        {
            var strRegexTemplate = @"^[\p{L} \.'\-]{1,50}$";

            if (Regex.Matches(value, strRegexTemplate).Count == 0)
            {
                if (tm != default(TypeMessage))
                {
                    return "Họ và tên không hợp lệ. Vui lòng kiểm tra lại !";
                }
                else
                {
                    return $"{value} không phải là Họ và tên người hợp lệ. Bạn vui lòng nhập Họ và tên có độ dài từ 1 đến 50 ký tự, và chỉ gồm các ký tự alphabet.";
                }
            }

            return "";
        }

        /// <summary>
        /// Accepts exactly 9 or exactly 12 ASCII digits and nothing else; a null value throws.
        /// </summary>
        public static string ValidateCCCDCMND(string value, TypeMessage tm = TypeMessage.TM)
        {
            var strRegexTemplate = @"^([0-9]{9}|[0-9]{12})$";

            if (Regex.Matches(value, strRegexTemplate).Count == 0)
            {
                if (tm != default(TypeMessage))
                {
                    return "Số CCCD/CMND không hợp lệ. Vui lòng kiểm tra lại !";
                }
                else
                {
                    return $"{value} không phải là Số CCCD/CMND hợp lệ. Bạn vui lòng nhập CCCD/CMND là các chữ số từ 0 đến 9, dài 9 hoặc 12 chữ số.";
                }
            }

            return "";
        }

        public static string ValidateBirthday(DateTime? value)
        {
            if (value == null)
            {
                return "Ngày tháng năm sinh không được để trống !";
            }

            // Years from 1900 up to now are accepted, as the message says. DateTime.Now is local
            // time, so a birthday later today is still accepted.
            if (value.Value >= new DateTime(1900, 1, 1) && value.Value <= DateTime.Now)
            {
                return "";
            }
            else
            {
                return $"{value.Value} không phải là Ngày sinh hợp lệ. Bạn vui lòng nhập theo định dạng DD/MM/YYYY (Vd: 19/10/2010) và Năm sinh trong khoảng từ năm 1900 đến năm nay.";
            }
        }


        #endregion Validate phone number & email

        /// <summary>
        /// Value == null or All Whitespace characters is THE SAME as empty string.
        /// (" ", "    ", "       ", "\t", "\t    ", "\t \t \t ") is :empty string
        /// </summary>
        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsNotEmpty(this string value)
        {
            return !value.IsEmpty();
        }

        public static bool IsEmpty(this Guid value)
        {
            return value == Guid.Empty;
        }

        public static bool IsNotEmpty(this Guid value)
        {
            return value != Guid.Empty;
        }

        public static bool IsEmpty(this Guid? value)
        {
            return value == null || value == Guid.Empty;
        }

        public static bool IsNotEmpty(this Guid? value)
        {
            return value != null && value != Guid.Empty;
        }

        /// <summary>
        /// Value == null or value.Tostring = "" return true else return false
        /// </summary>
        public static bool IsEmpty(this object value)
        {
            // Overloads are chosen by compile-time type: a string variable uses the whitespace
            // rule above, but a string passed as object uses this one, so "  " typed as object is
            // not empty. DBNull counts as empty here, since its text is "".
            return value.ObjToString() == "";
        }

        public static bool IsNotEmpty(this object value)
        {
            return value.ObjToString() != "";
        }

        public static string MaskEmail(this string value)
        {
            if (value.IsEmpty() || !value.Contains('@'))
            {
                return value ?? string.Empty;
            }

            var parts = value.Split('@');
            var username = parts[0];
            var domain = parts[1];

            if (username.Length <= 2)
            {
                return $"*{username.Substring(Math.Max(username.Length - 1, 0))}@{domain}";
            }

            return username[0] + new string('*', username.Length - 2) + username[username.Length - 1] + "@" + domain;
        }

        /// <summary>
        /// Shortens s to at most n characters, backing up to the end of the last whole word and
        /// appending "...". Example: "Hello world again" with n = 10 cuts to "Hello worl", finds
        /// the space at index 5 and returns "Hello...". Text no longer than n comes back unchanged,
        /// and n must be at least 1 for longer text, since s[n - 1] is read.
        /// </summary>
        static public string FirstN(string s, int n = 10)
        {
            if (string.IsNullOrEmpty(s))
                return s;

            if (s.Length <= n)
                return s;

            string ret = s.Remove(n);

            //character (n-1) is not ' ' && character n is ' '
            if (s[n - 1] != ' ' && (s[n] == ' '))
                return ret + "...";

            // word breaker
            int i = ret.LastIndexOf(' ');
            // No space in the cut text, so the word is cut mid-way: "Supercalifragilistic" with n
            // = 10 gives "Supercalif...".
            if (i == -1)
                return ret + "...";
            int j = i;

            // skip all spaces between the last word and the cut
            while (ret[j] == ' ' && j > 0)
                j--;
            // Only spaces before the cut, as in "     abcdefghij" with n = 8, leave nothing to
            // keep, so the result is just "...".
            if (ret[j] == ' ')
                return "...";
            ret = ret.Remove(j + 1);
            ret += "...";

            return ret;
        }
    }

    /// <summary>
    /// Checks a password by counting each character class separately with ASCII patterns; every
    /// limit is a minimum count.
    /// </summary>
    public static class PasswordPolicy
    {
        /// <summary>
        /// The blank check comes first, then length, then each minimum. The non-alpha count covers
        /// anything except ASCII letters, digits, '.' and '_', so "Abcdef1!" passes with the
        /// defaults while "Abcdef1." fails; a space or an accented letter does count.
        /// </summary>
        public static bool IsValid(string Password, int MinimumLength = 7, int UpperCaseLength = 1, int LowerCaseLength = 1, int NumericLength = 1, int NonAlphaLength = 1)
        {
            if (string.IsNullOrWhiteSpace(Password))
            {
                return false;
            }

            if (Password.Length < MinimumLength)
            {
                return false;
            }

            if (Regex.Matches(Password, "[A-Z]").Count < UpperCaseLength)
            {
                return false;
            }

            if (Regex.Matches(Password, "[a-z]").Count < LowerCaseLength)
            {
                return false;
            }

            if (Regex.Matches(Password, "[0-9]").Count < NumericLength)
            {
                return false;
            }

            if (Regex.Matches(Password, "[^0-9a-zA-Z\\._]").Count < NonAlphaLength)
            {
                return false;
            }

            return true;
        }

        public static string ValidatePassword(string value)
        {
            // Requires 8 to 20 characters with at least one ASCII uppercase letter, lowercase
            // letter, digit, and a character outside those, '.' and '_'. These limits are separate
            // from IsValid's parameters, so the two can disagree, as for a 7-character password.
            // '.' in the pattern does not match a line break, so a value containing one fails, and
            // null throws.
            var strRegexTemplate = @"^(?=.*[A-Z])(?=.*[a-z])(?=.*[0-9])(?=.*[^a-zA-Z0-9\._]).{8,20}$";

            if (Regex.Matches(value, strRegexTemplate).Count == 0)
            {
                // The rejected value is kept out of the message, so showing or logging it does not
                // expose the password.
                return "The value is not a valid password";
            }

            return "";
        }

    }
    /// <summary>
    /// Identifies image types from a stream's first bytes by comparing them, as uppercase hex text,
    /// with the signatures in a process-wide table that callers can extend.
    /// </summary>
    public static class ImageChecker
    {
        /// <summary>
        /// Keys are signatures as uppercase hex without spaces, two characters per byte; values are
        /// the type names that Check reports and compares extensions with.
        /// </summary>
        static Dictionary<string, string> ImageTypes= new Dictionary<string, string>();

        /// <summary>
        /// Runs once before first use and seeds the four built-in signatures, the longest being the
        /// 8-byte png one.
        /// </summary>
        static ImageChecker()
        {
            //===============================================
            // Unique File Signatures (Magic Numbers)
            //http://en.wikipedia.org/wiki/List_of_file_signatures
            //===============================================
            ImageTypes.Add("FFD8", "jpg");
            ImageTypes.Add("424D", "bmp");
            ImageTypes.Add("474946", "gif");
            ImageTypes.Add("89504E470D0A1A0A", "png");
        }

        /// <summary>
        /// uniqueHeaderAsHex = "AB CD EF 12", format: 2 Hex characters/Byte => even number of characters must be good
        /// </summary>
        public static string RegisterImageHeaderSignature(string imageType, string uniqueHeaderAsHex)
        {
            // Only uppercase hex digits pass, so "89504e47" is rejected while "89 50 4E 47"
            // becomes "89504E47" once spaces are removed. A signature already in the table makes
            // Dictionary.Add throw instead of returning a message. A longer signature raises the
            // number of bytes Check reads and the minimum stream length it demands.
            var regex = new Regex("^[A-F0-9]+$", RegexOptions.CultureInvariant);

            uniqueHeaderAsHex = uniqueHeaderAsHex?.Replace(" ", "");

            if (string.IsNullOrWhiteSpace(imageType))
            {
                return "imageType is null or empty";
            }

            if (string.IsNullOrWhiteSpace(uniqueHeaderAsHex))
            {
                return "uniqueHeaderAsHex is null or empty";
            }

            if (uniqueHeaderAsHex.Length % 2 != 0)
            {
                return "uniqueHeaderAsHex is not in correct Hexadecimal format";
            }

            if (!regex.IsMatch(uniqueHeaderAsHex))
            {
                return "uniqueHeaderAsHex is not in correct Hexadecimal format";
            }

            ImageTypes.Add(uniqueHeaderAsHex, imageType);

            return "";
        }

        /// <summary>
        /// Fast Check Only: if fileExtension in ImageTypes
        /// </summary>
        public static string Check(Stream stream, string fileExtension, out bool isImage)
        {
            // A filter before the byte check: fileExtension loses its first character (normally
            // the dot) and is compared in lowercase with the registered type names, with "jpeg"
            // treated as "jpg". An unknown extension, or one of a single character, returns ""
            // with isImage false without reading the stream; a null extension skips the filter.
            // Type names registered with capitals never match here.
            isImage = false;

            if (fileExtension != null)
            {
                if (fileExtension.Length <= 1)
                {
                    return "";
                }
                fileExtension = fileExtension.Substring(1);
                // ".jpeg" is the other common extension of the "jpg" type.
                if (fileExtension.ToLower() == "jpeg")
                {
                    fileExtension = "jpg";
                }

                if (!ImageTypes.Values.Contains(fileExtension.ToLower()))
                {
                    return "";
                }
            }

            return Check(stream, out isImage, out _);
        }

        public static string Check(Stream stream, out bool isImage)
        {
            return Check(stream, out isImage, out _);
        }

        /// <summary>
        /// Rewinds the stream, so it must support seeking, then reads one byte at a time, appending
        /// its hex to msg and stopping at the first signature equal to msg or once no signature
        /// starts with it. Example: FF D8 matches "FFD8" after two bytes (jpg); 47 49 46 matches
        /// gif after three; a first byte 00 stops at once with isImage false. The stream is left
        /// after the last byte read.
        /// </summary>
        public static string Check(Stream stream, out bool isImage, out string imageType)
        {
            var Res = "";
            isImage = false;
            imageType = null;

            try
            {
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                // max is the longest signature in bytes, 8 with the built-in table, and the stream
                // must be longer than that, so an 8-byte stream is rejected even if it starts with
                // FF D8.
                int max = ImageTypes.Max(img => img.Key.Length) / 2;      // Max bytes needed 

                if (max >= stream.Length)
                {
                    return $"stream is too short (Length: {stream.Length})";
                }

                string msg = "";
                for (int i = 0; i < max; i++)
                {
                    string hex = stream.ReadByte().ToString("X2");
                    msg += hex;

                    bool found = false;
                    foreach (KeyValuePair<string, string> img in ImageTypes)
                    {
                        if (img.Key == msg)
                        {
                            isImage = true;
                            imageType = ImageTypes[msg];
                            return "";
                        }

                        if (img.Key.StartsWith(msg))
                        {
                            found = true;
                        }
                    }

                    // No registered signature continues with the bytes read so far, so no known
                    // type can match and the result is "" with isImage false.
                    if (found == false)
                    {
                        return "";
                    }
                }
            }
            catch(Exception ex)
            {
                return ex.ToString();
            }

            return Res;
        }
        /// <summary>
        /// Extension on any object: null gives "", anything else its ToString, so DBNull also gives
        /// "". Other helpers here use it to treat null and empty alike.
        /// </summary>
        public static string ObjToString(this object obj)
        {
            if (obj == null)
            {
                return "";
            }

            return obj.ToString();
        }
    }
}
