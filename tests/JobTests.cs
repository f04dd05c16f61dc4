/*
 * Runs the barcode processes and the save notification end to end, through the server that the
 * start builds, against a database seeded from data.sql. One ServerFixture is shared by all tests
 * of the class, so they all see the same loaded holders. Results are read by name from
 * ProcessOutput. Errors are checked as ClientInformationException, with the detail in its inner
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

using GEst.Common;
using GEst.Server;
using GEst.Server.Processing;

using Npgsql;

using PHARM.Entities;
using PHARM.Start;

using VCLib.Common;
using VCLib.Exceptions;

using Xunit;


namespace PHARM.Tests
{
  /// <summary>
  /// Loads data.sql into the database and starts the server as the start does.
  /// </summary>
  public class ServerFixture
  {
    /// <summary>
    /// The data goes in before CreateServer, because Start loads the holders' objects at that point
    /// and does not reload them.
    /// </summary>
    public ServerFixture()
    {
      using (NpgsqlConnection connection = new NpgsqlConnection(Configuration.ConnectionString))
      {
        connection.Open();
        // data.sql is read from the build output folder and run as a single command, which may
        // hold several statements.
        using (NpgsqlCommand command = new NpgsqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.sql")), connection))
        {
          command.ExecuteNonQuery();
        }
      }
      Server = Program.CreateServer();
    }

    public ServerProcessor Server { get; }
  }

  public class JobTests : IClassFixture<ServerFixture>
  {
    /// <summary>
    /// The template the tests expect to be in force on the date they use, and whose XML they check.
    /// </summary>
    private static readonly Guid Template2026 = Guid.Parse("10000000-0000-0000-0000-000000002026");

    private readonly ServerProcessor server;

    public JobTests(ServerFixture fixture)
    {
      server = fixture.Server;
    }

    private ProcessOutput Run(string name, string entity, object key, Dictionary<string, object> parameters = null)
    {
      return server.Run(new Process(name, BaseObject.Create(entity, key), parameters));
    }

    #region GetBarcodeProcess

    /// <summary>
    /// The expected text is the Base64 from the comment below, preceded by a p.
    /// </summary>
    [Fact]
    public void Barcode_PacksIntLongAndStringFieldsOfTheTemplateInForce()
    {
      // Kind 13 -> 0D, Number 300 -> 00 01 2C, Series "Ab" -> 41 62: Base64 "DQABLEFi".
      ProcessOutput output = Run("GetBarcodeProcess", "PHARM.RECIPE", 1, new Dictionary<string, object> { ["ActualDate"] = new DateTime(2026, 3, 1) });
      Assert.Equal("pDQABLEFi", output["Barcode"]);
    }

    /// <summary>
    /// Each year gives an ActualDate that selects a different template in data.sql, and each
    /// template fails in its own way. A null inner message means no inner exception is expected.
    /// </summary>
    [Theory]
    [InlineData(2020, "Для рецепта не  удалось найти подходящий шаблон!", null)]
    [InlineData(2025, "Длина штрих кода в шаблоне должна быть кратна 8. Длина 12. Обратитесь к администратору!", "1. Размер поля - 12. Наименование - Вид. Длина поля - 12")]
    [InlineData(2024, "Ошибка при обработке атрибута 1.Примечание.", "Атрибут 1. Примечание вернул пустое значение. Проверьте правильность лексемы.")]
    [InlineData(2023, "Ошибка при обработке атрибута 1.Вид.", "Размерность 1.Вид не может превышать 32. Текущий размер 40.")]
    public void Barcode_Errors(int year, string message, string innerMessage)
    {
      ClientInformationException ex = Assert.Throws<ClientInformationException>(
        () => Run("GetBarcodeProcess", "PHARM.RECIPE", 1, new Dictionary<string, object> { ["ActualDate"] = new DateTime(year, 3, 1) }));
      Assert.Equal(message, ex.Message);
      Assert.Equal(innerMessage, ex.InnerException?.Message.TrimEnd());
    }

    #endregion GetBarcodeProcess

    #region GetBarcodeTemplateProcess

    [Fact]
    public void Template_ByVersionAloneOrByDateAlone_VersionFirst()
    {
      BARCODE_TEMPLATE byVersion = (BARCODE_TEMPLATE)Run("GetBarcodeTemplateProcess", "PHARM.RECIPE", 0, new Dictionary<string, object> { ["Version"] = 2 })["Barcode"];
      Assert.Equal(2, byVersion.Version.Value);
      BARCODE_TEMPLATE byDate = (BARCODE_TEMPLATE)Run("GetBarcodeTemplateProcess", "PHARM.RECIPE", 0, new Dictionary<string, object> { ["ActualDate"] = new DateTime(2026, 3, 1) })["Barcode"];
      Assert.Equal(Template2026, byDate.BarcodeTemplateID.Value);
      // With both parameters given, the version decides, which this third run checks against the
      // result of the second.
      BARCODE_TEMPLATE byBoth = (BARCODE_TEMPLATE)Run("GetBarcodeTemplateProcess", "PHARM.RECIPE", 0, new Dictionary<string, object> { ["Version"] = 2, ["ActualDate"] = new DateTime(2026, 3, 1) })["Barcode"];
      Assert.Equal(2, byBoth.Version.Value);
    }

    [Fact]
    public void Template_NoMatch_IsNull()
    {
      // Neither parameter matches, yet the process still sets Barcode to null; a missing key would
      // make the indexer throw instead.
      ProcessOutput output = Run("GetBarcodeTemplateProcess", "PHARM.RECIPE", 0, new Dictionary<string, object> { ["Version"] = 9, ["ActualDate"] = new DateTime(2020, 3, 1) });
      Assert.Null(output["Barcode"]);
    }

    #endregion GetBarcodeTemplateProcess

    #region GetBarcodeTemplateXmlProcess

    [Fact]
    public void Xml_OfTemplateWithItsFields()
    {
      // The result is stored under the process name, since ProcessOutput keeps a process's own
      // result there.
      string xml = (string)Run("GetBarcodeTemplateXmlProcess", "PHARM.BARCODE_TEMPLATE", Template2026)["GetBarcodeTemplateXmlProcess"];
      Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", xml);
      Assert.Contains("Entity=\"RECIPE\"", xml);
      Assert.Contains("Order=\"3\" Name=\"Серия\" Description=\"Серия\" ValueType=\"3\" Position=\"32\" Size=\"16\" LexemPathLink=\"Series\"", xml);
    }

    [Fact]
    public void Xml_OfUnknownId_Fails()
    {
      ClientInformationException ex = Assert.Throws<ClientInformationException>(
        () => Run("GetBarcodeTemplateXmlProcess", "PHARM.BARCODE_TEMPLATE", Guid.NewGuid()));
      // For an ID that no template has, only the inner message is checked.
      Assert.Equal("Не удалось сформировать xml документ!", ex.InnerException.Message);
    }

    #endregion GetBarcodeTemplateXmlProcess

    #region SaveNotifyHandler

    [Fact]
    public void Save_OfCatalogueEntity_IsHeard_OfRecipe_IsNot()
    {
      // Console.Out is swapped to catch the handler's Notify line and restored in finally, so a
      // failing run does not leave later output captured.
      TextWriter console = Console.Out;
      StringWriter log = new StringWriter();
      Console.SetOut(log);
      try
      {
        Run("Save", "PHARM.C_MNN", 5);
        Run("Save", "PHARM.RECIPE", 1);
      }
      finally
      {
        Console.SetOut(console);
      }
      // Exactly one line is expected: the handler is notified of Save on PHARM.C_MNN but not on
      // PHARM.RECIPE.
      Assert.Equal("SaveNotifyHandler: уведомление о Save PHARM.C_MNN" + Environment.NewLine, log.ToString());
    }

    #endregion SaveNotifyHandler
  }
}
