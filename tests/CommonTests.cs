/*
 * xUnit tests for the library's helpers: settings, DataRow and object helpers, XML and Excel round
 * trips, input validation with Vietnamese messages, the password policy and image-header checks.
 * Most calls follow the library's string rule, "" for success and error text otherwise, so the
 * tests assert on that text as well as on the out values. The assembly attribute runs the tests
 * one at a time.
 */
using System.Data;
using OfficeOpenXml;
using RALDAZA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALDAZA.Tests;

/// <summary>
/// Sample and SampleCopy are two unrelated classes with the same property names, so
/// CopyObjectPropertyData has to match properties by name across types.
/// </summary>
public class Sample
{
    public int Id { get; set; }
    public string Name { get; set; }
}

public class SampleCopy
{
    public int Id { get; set; }
    public string Name { get; set; }
}

public class CommonTests
{
    [Fact]
    public void Settings_ComeFromTheProgramsConfigThenAppSettingsJson()
    {
        // On success GetSetting returns "" and gives the value through out. A missing key gives
        // text containing "is null", and a blank key gets its own message.
        Assert.Equal("", Common.GetSetting("GreetingFromConfig", out var value));
        Assert.Equal("xin chào", value);
        Assert.Contains("is null", Common.GetSetting("NoSuchKey", out _));
        Assert.Equal("key is null or empty @GetSetting", Common.GetSetting(" ", out _));

        // With true as the third argument, a key missing from the program's config is looked up in
        // appsettings.json, where "Section:Key" is a nested key. Without it, or when neither
        // source has the key, the default "d" comes back.
        Assert.Equal("xin chào", Common.GetSettingWithDefault("GreetingFromConfig", "d", true));
        Assert.Equal("from appsettings.json", Common.GetSettingWithDefault("Section:Key", "d", true));
        Assert.Equal("d", Common.GetSettingWithDefault("Section:Key", "d"));
        Assert.Equal("d", Common.GetSettingWithDefault("Section:Missing", "d", true));
    }

    [Fact]
    public void RowAndObjectHelpers()
    {
        var dt = new DataTable();
        dt.Columns.Add("Name");
        dt.Rows.Add("An");
        // A DBNull cell reads as "", not as the default; the default only covers a column the row
        // lacks.
        dt.Rows.Add(DBNull.Value);
        Assert.Equal("An", dt.Rows[0].GetValue("Name"));
        Assert.Equal("", dt.Rows[1].GetValue("Name", "def"));
        Assert.Equal("def", dt.Rows[0].GetValue("Missing", "def"));

        var map = new Dictionary<string, string> { ["hanoi"] = "HN" };
        // The lookup finds "hanoi" from "HaNoi"; with false as the second argument there is no hit
        // and the input comes back unchanged.
        Assert.Equal("HN", map.GetMapping("HaNoi"));
        Assert.Equal("HaNoi", map.GetMapping("HaNoi", false));

        Assert.True(Common.HasPublicConstField(typeof(Result), "unauthorized"));
        Assert.False(Common.HasPublicConstField(typeof(Result), "Status"));
        Assert.True(Common.HasPublicConstValue(typeof(Result), 401));
        Assert.False(Common.HasPublicConstValue(typeof(Result), 2));
        // Result's public constants have the values 0, 1 and 401, and GetPublicConstValues lists
        // them as text in that order.
        Assert.Equal("", Common.GetPublicConstValues(typeof(Result), out var values));
        Assert.Equal(new[] { "0", "1", "401" }, values);

        var copy = new SampleCopy { Id = 9, Name = "old" };
        // The third argument names a property to leave out: Id is copied and Name keeps "old".
        Assert.Equal("", Common.CopyObjectPropertyData(new Sample { Id = 1, Name = "An" }, copy, "Name"));
        Assert.Equal(1, copy.Id);
        Assert.Equal("old", copy.Name);
    }

    [Fact]
    public void CopyObjectPropertyData_TypeMismatch_NamesTheProperty()
    {
        // The anonymous Id is a string while SampleCopy.Id is an int, so the copy fails, and the
        // error ends with "@" and the property's name.
        var res = Common.CopyObjectPropertyData(new { Id = "text" }, new SampleCopy());
        Assert.EndsWith("@Id", res);
    }

    /// <summary>
    /// Fails returns its argument, so inside DoEx it acts as the error text, where "" means
    /// success.
    /// </summary>
    static string Fails(string why) => why;

    [Fact]
    public void DoEx_LabelsTheFailingExpression()
    {
        Assert.Equal("", Common.DoEx(x => Fails("")));

        var why = "bad 42";
        // A failure is labelled with the method and its captured argument, e.g. why = bad 42,
        // followed by the error text.
        Assert.Equal("ERROR AT [RALDAZA.Tests.CommonTests.Fails(why = bad 42)]. ERROR CONTENT: bad 42", Common.DoEx(x => Fails(why)));

        // The lambda's parameter name changes the label: with s4 it is cut to four characters and
        // "...", while with sx the result contains FormatException.
        Assert.Equal("ERROR AT [Fail...]. ERROR CONTENT: no", Common.DoEx(s4 => Fails("no")));
        Assert.Contains("FormatException", Common.DoEx(sx => Fails("no")));
    }

    [Fact]
    public void ObjectToFile_ThenFileToObject_RoundTrips()
    {
        // A temp file with a GUID name, deleted in finally even when an assert fails.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        try
        {
            Assert.Equal("", Common.ObjectToFile(new Sample { Id = 7, Name = "Bình" }, path));
            Assert.Equal("", Common.FileToObject<Sample>(path, out var back));
            Assert.Equal(7, back.Id);
            Assert.Equal("Bình", back.Name);
        }
        finally { File.Delete(path); }

        // A null object and an empty path each get their own message. After the delete, reading
        // the same path returns error text.
        Assert.StartsWith("Error: obj is null", Common.ObjectToFile<Sample>(null, path));
        Assert.StartsWith("Error: fullPath is null", Common.FileToObject<Sample>("", out _));
        Assert.NotEqual("", Common.FileToObject<Sample>(path, out _));
    }

    static DataTable People()
    {
        var dt = new DataTable("People");
        dt.Columns.Add("Name");
        dt.Columns.Add("Age", typeof(int));
        dt.Rows.Add("An", 30);
        // Bình's Age is DBNull, so the Excel tests cover an empty cell.
        dt.Rows.Add("Bình", DBNull.Value);
        return dt;
    }

    [Fact]
    public void SaveDataTableToExcel_ThenReadItBack()
    {
        Assert.Equal("", Common.SaveDataTableToExcelFile(People(), out byte[] bytes));

        Assert.Equal("", Common.GetDataTableFromXlsx(new MemoryStream(bytes), out var raw));
        // GetDataTableFromXlsx keeps the header as row 0, so two people give three rows; the
        // WithHeader reader turns that row into column names instead.
        Assert.Equal(3, raw.Rows.Count);
        Assert.Equal("Name", raw.Rows[0][0]);
        Assert.Equal("Bình", raw.Rows[2][0].ToString());

        Assert.Equal("", Common.GetDataTableFromExcelFileWithHeader(new MemoryStream(bytes), out var dt));
        Assert.Equal(new[] { "Name", "Age" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        // Cells come back so that 30 prints as "30" and the empty Age prints as "".
        Assert.Equal("30", dt.Rows[0]["Age"].ToString());
        Assert.Equal("", dt.Rows[1]["Age"].ToString());

        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        try
        {
            Assert.Equal("", Common.SaveDataTableToExcelFile(People(), path));
            Assert.Equal("", Common.GetDataTableFromXlsx(path, out var fromFile));
            // Row 1, not row 0, since row 0 of this reader is the header.
            Assert.Equal("An", fromFile.Rows[1][0]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Excel_ErrorsAndDateCells()
    {
        // A table with no rows gets an error message and no file, while a blank TableName still
        // saves and reads back.
        Assert.Equal("DataTable rỗng hoặc không có dữ liệu", Common.SaveDataTableToExcelFile(new DataTable("x"), out byte[] _));
        var unnamed = People();
        unnamed.TableName = "";
        Assert.Equal("", Common.SaveDataTableToExcelFile(unnamed, out byte[] unnamedBytes));
        Assert.Equal("", Common.GetDataTableFromExcelFileWithHeader(new MemoryStream(unnamedBytes), out var back));
        Assert.Equal("An", back.Rows[0]["Name"]);
        Assert.StartsWith("File không tồn tại", Common.GetDataTableFromXlsx("/no/such.xlsx", out _));

        using var package = new ExcelPackage();
        var sheet = package.Workbook.Worksheets.Add("s");
        // A date stored as its OLE Automation number with a dd/mm/yyyy format reads back as the
        // formatted text 08/07/2023, not as the number.
        sheet.Cells[1, 1].Value = new DateTime(2023, 7, 8).ToOADate();
        sheet.Cells[1, 1].Style.Numberformat.Format = "dd/mm/yyyy";
        // Column B is left empty, so the row holds DBNull between A and C: an empty inner column
        // is kept up to the last used one.
        sheet.Cells[1, 3].Value = "gap";
        Assert.Equal("", Common.GetDataTableFromXlsx(new MemoryStream(package.GetAsByteArray()), out var dt));
        Assert.Equal("08/07/2023", dt.Rows[0][0]);
        Assert.Equal(DBNull.Value, dt.Rows[0][1]);
        Assert.Equal("gap", dt.Rows[0][2]);

        using var twice = new ExcelPackage();
        // Two header cells both named Name make the header reader fail, and its message names the
        // duplicate.
        twice.Workbook.Worksheets.Add("s").Cells["A1:B1"].Value = "Name";
        Assert.Equal("Tiêu đề cột bị trùng: Name", Common.GetDataTableFromExcelFileWithHeader(new MemoryStream(twice.GetAsByteArray()), out _));

        using var empty = new ExcelPackage();
        empty.Workbook.Worksheets.Add("s");
        // A sheet with no cells is an error for GetDataTableFromExcelFile.
        Assert.Equal("Sheet đầu tiên trống", Common.GetDataTableFromExcelFile(new MemoryStream(empty.GetAsByteArray()), out _));
    }

    [Fact]
    public void ValidateUserInput()
    {
        // Spaces, dots, dashes and brackets are removed and a leading +84 becomes 0, e.g. "+84
        // 912.345-678" is accepted as "0912345678"; CleanPhone turns "84912" into "0912" the same
        // way.
        Assert.Equal("", Common.ValidatePhoneNumber("+84 912.345-678", out var accepted));
        Assert.Equal("0912345678", accepted);
        Assert.Equal("", Common.ValidatePhoneNumber("(024) 1234 5678", out accepted));
        Assert.Equal("02412345678", accepted);
        Assert.Equal("Số điện thoại không được để trống.", Common.ValidatePhoneNumber(" "));
        // A number that is too short is repeated at the start of the message.
        Assert.StartsWith("0123 không phải là Số điện thoại hợp lệ. Bạn vui lòng", Common.ValidatePhoneNumber("0123"));
        // With TypeMessage.IM the message is a short form that does not repeat the input.
        Assert.Equal("Số điện thoại không hợp lệ. Vui lòng kiểm tra lại !", Common.ValidateMobilePhoneNumber("0241234567", out _, TypeMessage.IM));
        Assert.Equal("", Common.ValidateFixPhoneNumber("0203123456"));
        Assert.Equal("0912", "84912".CleanPhone());

        // Names may hold Vietnamese letters but not digits, a 12-digit ID passes, and a birthday
        // two days ahead is refused while null gets its own message.
        Assert.Equal("", Common.ValidatePersonName("Nguyễn Văn A"));
        Assert.Equal("Họ và tên không hợp lệ. Vui lòng kiểm tra lại !", Common.ValidatePersonName("A1", TypeMessage.IM));
        Assert.Equal("", Common.ValidateCCCDCMND("012345678901"));
        Assert.StartsWith("0123 không phải", Common.ValidateCCCDCMND("0123"));
        Assert.Equal("", Common.ValidateBirthday(new DateTime(2010, 10, 19)));
        Assert.Equal("Ngày tháng năm sinh không được để trống !", Common.ValidateBirthday(null));
        Assert.NotEqual("", Common.ValidateBirthday(DateTime.Now.AddDays(2)));

        // Under the default policy '!' counts as a symbol but '.' does not, a missing uppercase
        // letter fails, and the five-character "Abc1!" fails; with the numeric arguments given,
        // "abc" passes.
        Assert.True(PasswordPolicy.IsValid("Abcdef1!"));
        Assert.False(PasswordPolicy.IsValid("Abcdef1."));
        Assert.False(PasswordPolicy.IsValid("abcdef1!"));
        Assert.True(PasswordPolicy.IsValid("abc", 3, 0, 3, 0, 0));
        Assert.Equal("", PasswordPolicy.ValidatePassword("Abcdef1!"));
        Assert.Equal("The value is not a valid password", PasswordPolicy.ValidatePassword("Abc1!"));
    }

    [Fact]
    public void TextHelpers()
    {
        // IsEmpty is true for whitespace-only text, Guid.Empty, a null Guid? and a null object.
        Assert.True(" \t".IsEmpty());
        Assert.True(Guid.Empty.IsEmpty());
        Assert.True(((Guid?)null).IsEmpty());
        Assert.True(Guid.NewGuid().IsNotEmpty());
        Assert.True(((object)null).IsEmpty());
        Assert.True(((object)5).IsNotEmpty());

        // The first and last characters of the part before '@' are kept, e.g. abcdef gives a****f,
        // while a two-character part gives *b. Text without '@' is returned unchanged and null
        // gives "".
        Assert.Equal("a****f@x.vn", "abcdef@x.vn".MaskEmail());
        Assert.Equal("*b@x.vn", "ab@x.vn".MaskEmail());
        Assert.Equal("no-at", "no-at".MaskEmail());
        Assert.Equal("", ((string)null).MaskEmail());

        // The text is cut at a word boundary within n characters and "..." is added, e.g. 8 keeps
        // "Xin chào" and 6 keeps "Xin"; text within the default length is unchanged.
        Assert.Equal("Xin chào...", Common.FirstN("Xin chào các bạn", 8));
        Assert.Equal("Xin...", Common.FirstN("Xin chào các bạn", 6));
        Assert.Equal("short", Common.FirstN("short"));

        // A start 1 day, 2 hours and 3.5 minutes ago prints as 1-2:3 in bold, so the half minute
        // is dropped.
        Assert.Contains("(Total uptime: <b>1-2:3</b>", Common.GetSystemStartupTimeInfo(DateTime.Now.AddMinutes(-(24 * 60 + 2 * 60 + 3.5))));

        var dt = People();
        // Release takes the variable by ref, and afterwards dt refers to a table with no rows.
        Common.Release(ref dt);
        Assert.Equal(0, dt.Rows.Count);
    }

    [Fact]
    public void ImageChecker_TellsImagesByHeader()
    {
        var png = new MemoryStream(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0 });
        // Check can report the detected type, or compare it with an extension without regard to
        // case: ".PNG" matches and ".txt" does not.
        Assert.Equal("", ImageChecker.Check(png, out var isImage, out var type));
        Assert.True(isImage);
        Assert.Equal("png", type);
        Assert.Equal("", ImageChecker.Check(png, ".PNG", out isImage));
        Assert.True(isImage);
        Assert.Equal("", ImageChecker.Check(png, ".txt", out isImage));
        Assert.False(isImage);
        Assert.Equal("", ImageChecker.Check(new MemoryStream(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, 0x4A, 0x46, 0x49 }), ".jpeg", out isImage));
        Assert.True(isImage);

        var text = new MemoryStream(System.Text.Encoding.ASCII.GetBytes("hello world"));
        Assert.Equal("", ImageChecker.Check(text, out isImage));
        Assert.False(isImage);
        // A two-byte stream is too short to compare with any signature.
        Assert.StartsWith("stream is too short", ImageChecker.Check(new MemoryStream(new byte[] { 0xFF, 0xD8 }), out _));

        // A signature must be whole hex bytes, so an odd number of digits or a non-hex digit is
        // refused. Once tiff is registered, Check reports it by name.
        Assert.Equal("uniqueHeaderAsHex is not in correct Hexadecimal format", ImageChecker.RegisterImageHeaderSignature("webp", "5249464"));
        Assert.Equal("uniqueHeaderAsHex is not in correct Hexadecimal format", ImageChecker.RegisterImageHeaderSignature("webp", "52 49 46 4g"));
        Assert.Equal("imageType is null or empty", ImageChecker.RegisterImageHeaderSignature("", "52"));
        Assert.Equal("", ImageChecker.RegisterImageHeaderSignature("tiff", "49 49 2A 00"));
        Assert.Equal("", ImageChecker.Check(new MemoryStream(new byte[] { 0x49, 0x49, 0x2A, 0, 1, 2, 3, 4, 5 }), out isImage, out type));
        Assert.Equal("tiff", type);
    }
}
