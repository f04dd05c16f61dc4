/*
 * Serves barcode templates from an in-memory cache and builds a binary barcode for an object from
 * the template that is valid on a given date. OnLoad groups the loaded templates by entity name
 * into data["templates"], OnStart installs that map into the templates field, and OnUnload clears
 * it, so Prepare works only between OnStart and OnUnload. For GetBarcodeProcess, Prepare picks a
 * template, fetches the attributes its lexems need, evaluates each lexem into a fixed-width bit
 * field and returns the packed bytes as Base64 text. GetBarcodeTemplateProcess returns a cached
 * template by version or date, and GetBarcodeTemplateXmlProcess has Execute load a template as XML
 * through a stored procedure, inside the transaction that Prepare requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Xml;

using GEst.Common;
using GEst.Common.Fields;
using GEst.Common.Holders;
using GEst.Common.UI;
using GEst.Expression;
using GEst.LogFile;
using GEst.Parsing;
using GEst.Server;
using GEst.Server.Processing;

using PHARM.Entities;

using VCLib.Common;
using VCLib.Entities;
using VCLib.Exceptions;
using VCLib.Server;

using Path = GEst.Expression.Path;


namespace PHARM.Server
{
  /// <summary>
  /// BarcodeTemplateHolder  - 
  /// Холдер шаблонов для формирования штрих-кода
  /// </summary>
  public class BarcodeTemplateHolder : BaseObjectHolder<Guid, BARCODE_TEMPLATE>
  { /*{f*/
    #region Implementation

    /// <summary>
    /// Cache of templates grouped by entity name, built in OnLoad and assigned in OnStart; it is
    /// null after OnUnload, so any lookup in Prepare would then throw.
    /// </summary>
    private Dictionary<string, List<BARCODE_TEMPLATE>> templates;

    /// <summary>
    /// Names everything Prepare reads from a cached template: its dates, length, version and entity
    /// name, then per template attribute its lexem, description, value type, order, size, name and
    /// position. The same attribute set pc is reused for the child attributes nested under each
    /// attribute, together with additional attribute lexems, names and the parent attribute link.
    /// </summary>
    protected override PathsCollection GetRequiredAttributes()
    {
      PathsCollection result = base.GetRequiredAttributes();
      result.Add(BARCODE_TEMPLATE.siaBeginDate);
      result.Add(BARCODE_TEMPLATE.siaEndDate);
      result.Add(BARCODE_TEMPLATE.siaLength);
      result.Add(BARCODE_TEMPLATE.siaVersion);
      result.Add(new Path(BARCODE_TEMPLATE.sipEntity, ENTITIES.siaEntName));
      PathsCollection pc = new PathsCollection();
      pc.Add(new Path(BARCODE_TEMPLATE_ATTRIBUTE.siaLexemPathLink));
      pc.Add(new Path(BARCODE_TEMPLATE_ATTRIBUTE.siaDescription));
      pc.Add(new Path(BARCODE_TEMPLATE_ATTRIBUTE.sichValueType));
      pc.Add(new Path(BARCODE_TEMPLATE_ATTRIBUTE.siaOrder));
      pc.Add(new Path(BARCODE_TEMPLATE_ATTRIBUTE.siaSize));
      pc.Add(new Path(BARCODE_TEMPLATE_ATTRIBUTE.siaName));
      pc.Add(new Path(BARCODE_TEMPLATE_ATTRIBUTE.siaPosition));
      result.GetCollection(BARCODE_TEMPLATE.sicBarcodeTemplateAttributes).Add(pc);
      result.Add(new Path(BARCODE_TEMPLATE.sicBarcodeTemplateAttributes, BARCODE_TEMPLATE_ATTRIBUTE.sicAdditionalBarcodeAttributes, ADDITIONAL_BARCODE_ATTRIBUTE.siaLexem));
      result.Add(new Path(BARCODE_TEMPLATE.sicBarcodeTemplateAttributes, BARCODE_TEMPLATE_ATTRIBUTE.sicAdditionalBarcodeAttributes, ADDITIONAL_BARCODE_ATTRIBUTE.siaName));
      result.Add(new Path(BARCODE_TEMPLATE.sicBarcodeTemplateAttributes, BARCODE_TEMPLATE_ATTRIBUTE.sipBarcodeTemplateAttribute));
      result.GetCollection(new Path(BARCODE_TEMPLATE.sicBarcodeTemplateAttributes, BARCODE_TEMPLATE_ATTRIBUTE.sicBarcodeTemplateAttributes)).Add(pc);
      return result;
    }

    /// <summary>
    /// Templates are cached under their BarcodeTemplateID.
    /// </summary>
    protected override Guid GetHashKey(BARCODE_TEMPLATE bo)
    {
      return bo.BarcodeTemplateID.Value;
    }

    /// <summary>
    /// Adds three processes to the base list; only GetBarcodeTemplateXmlProcess is bound to the
    /// PHARM.BARCODE_TEMPLATE entity.
    /// </summary>
    public override List<ProcessKey> GetProcessKeys()
    {
      List<ProcessKey> result = base.GetProcessKeys();
      result.Add(new ProcessKey("GetBarcodeProcess"));
      result.Add(new ProcessKey("GetBarcodeTemplateXmlProcess", "PHARM.BARCODE_TEMPLATE"));
      result.Add(new ProcessKey("GetBarcodeTemplateProcess"));
      return result;
    }

    public override void Prepare(Process process, ProcessOutput processOutput)
    {
      switch (process.Name)
      {
        case "GetBarcodeProcess":
          {
            BaseObject entity = (BaseObject)process.Object;
            DateTime date = (DateTime)process.GetParameterValue("ActualDate");
            string barcode = string.Empty;

            BARCODE_TEMPLATE barcodeTemplate = null;

            // Templates are found by the short name of the object's entity description, which must
            // equal the EntName that OnLoad grouped them by; with no match barcodeTemplate stays
            // null and the error near the end of this case is thrown.
            if (templates.TryGetValue(entity.Description.ShortName, out List<BARCODE_TEMPLATE> btList))
            {
              foreach (BARCODE_TEMPLATE bt in btList)
              {
                // The first template in the list whose range covers the date wins; a null EndDate
                // leaves the range open-ended, and both bounds are inclusive.
                if (bt.BeginDate.Value <= date && (bt.EndDate.IsNull || bt.EndDate.Value >= date))
                {
                  barcodeTemplate = bt;
                  break;
                }
              }
            }
            if (barcodeTemplate != null)
            {
              int length = barcodeTemplate.GetLength();
              // The bit total must fill whole bytes; otherwise the error carries an inner
              // exception listing every attribute's order, size and description, so the
              // administrator can see which field sizes add up wrong.
              if (length % 8 > 0)
              {
                StringBuilder sb = new StringBuilder();
                foreach (BARCODE_TEMPLATE_ATTRIBUTE bta in barcodeTemplate.BarcodeTemplateAttributes)
                {
                  sb.AppendLine(String.Format("{0}. Размер поля - {1}. Наименование - {2}. Длина поля - {3}", bta.Order.Value, bta.Size.Value, bta.Description.Value, bta.Size.Value));
                }
                throw new ClientInformationException(String.Format("Длина штрих кода в шаблоне должна быть кратна 8. Длина {0}. Обратитесь к администратору!", length), caption: "Ошибка выполнения операции", icon: MessageBoxIcon.Error, innerException: new Exception(sb.ToString()));
              }

              // All paths the lexems need are gathered first so the entity is fetched only once,
              // before any lexem is evaluated against it.
              PathsCollection paths = new PathsCollection();
              foreach (BARCODE_TEMPLATE_ATTRIBUTE bta in barcodeTemplate.BarcodeTemplateAttributes)
              {
                paths.Add(LexemProcessor.GetRequiredAttributes(bta.LexemValue, null));
              }
              entity.FetchAttributes = paths;
              entity.Fetch();

              // Every bit starts false, so bits not covered by any field stay zero.
              BitArray ba = new BitArray(length);
              foreach (BARCODE_TEMPLATE_ATTRIBUTE bta in barcodeTemplate.BarcodeTemplateAttributes)
              {
                // The name falls back to the description in error messages.
                string attributeName = bta.Name.Value ?? bta.Description.Value;
                try
                {
                  object value = bta.LexemValue.Evaluate(entity);
                  // Object fields are unwrapped so that the raw value is what gets formatted and
                  // checked for null.
                  if (value is IObjectField of)
                  {
                    value = of.Value;
                  }
                  if (value is null)
                  {
                    throw new ClientInformationException(String.Format("Атрибут {0}. {1} вернул пустое значение. Проверьте правильность лексемы.", bta.Order.Value, attributeName), innerException: null, caption: "Ошибка при обработке штрихкода", icon: MessageBoxIcon.Error);
                  }
                  string s = value.ToString();
                  int position = bta.GetPosition();
                  // Value types other than Int, Long and String write nothing, leaving their bits
                  // zero.
                  switch (bta.ValueType.Value)
                  {
                    case (byte)BarcodeTemplateAttributeValueTypes.Int:
                      if (bta.Size.Value <= 32)
                      {
                        // The number is written most significant bit first. For example, Size 5
                        // and value "13" give the binary string "1101", padded to 32 digits; its
                        // last five characters "01101" fill bits position to position+4.
                        // AllowDecimalPoint accepts "13.00", but this style permits no sign, so a
                        // negative text fails to parse.
                        string bin = Convert.ToString(int.Parse(s, System.Globalization.NumberStyles.AllowDecimalPoint), 2).PadLeft(32, '0').Substring(32 - bta.Size.Value);
                        for (int i = position; i < position + bta.Size.Value; i++)
                        {
                          ba.Set(i, bin[i - position] == '1');
                        }
                      }
                      else
                      {
                        throw new ClientInformationException(String.Format("Размерность {0}.{1} ", bta.Order.Value, attributeName)
                          + String.Format("не может превышать 32. Текущий размер {0}.", bta.Size.Value), innerException: null, caption: "Ошибка при обработке штрихкода", icon: MessageBoxIcon.Error);
                      }
                      break;
                    case (byte)BarcodeTemplateAttributeValueTypes.Long:
                      if (bta.Size.Value <= 64)
                      {
                        // Same as the Int case, with 64-bit parsing and padding to 64 digits.
                        string bin = Convert.ToString(Int64.Parse(s, System.Globalization.NumberStyles.AllowDecimalPoint), 2).PadLeft(64, '0').Substring(64 - bta.Size.Value);
                        for (int i = position; i < position + bta.Size.Value; i++)
                        {
                          ba.Set(i, bin[i - position] == '1');
                        }
                      }
                      else
                      {
                        throw new ClientInformationException(String.Format("Размерность {0}.{1} ", bta.Order.Value, attributeName)
                          + String.Format("не может превышать 64. Текущий размер {0}.", bta.Size.Value), innerException: null, caption: "Ошибка при обработке штрихкода", icon: MessageBoxIcon.Error);
                      }
                      break;
                    case (byte)BarcodeTemplateAttributeValueTypes.String:
                      if (bta.Size.Value % 8 > 0)
                      {
                        throw new ClientInformationException(String.Format("Размерность {0}.{1} ", bta.Order.Value, attributeName)
                          + String.Format("должна быть кратна 8. Текущий размер {0}.", bta.Size.Value), innerException: null, caption: "Ошибка при обработке штрихкода", icon: MessageBoxIcon.Error);
                      }
                      int size = bta.Size.Value / 8;
                      // Text is encoded with code page 1251, one byte per character; the field
                      // holds Size/8 bytes, so longer text is cut off and shorter text is padded
                      // with zero bytes. For example, Size 24 and "AB" give the bytes 0x41, 0x42,
                      // 0x00.
                      Byte[] array = System.Text.Encoding.GetEncoding(1251).GetBytes(s);
                      int k = position;
                      // The masks run 128, 64, ..., 1, so each byte is also written most
                      // significant bit first.
                      Byte[] power = new Byte[8];
                      for (int i = 0; i < 8; i++)
                      {
                        power[i] = (byte)Math.Pow(2, 7 - i);
                      }
                      for (int i = 0; i < size; i++)
                      {
                        Byte b = 0;
                        if (i < array.Length)
                        {
                          b = array[i];
                        }
                        for (int j = 0; j < 8 && k < position + bta.Size.Value; j++, k++)
                        {
                          ba.Set(k, (b & power[j]) != 0);
                        }
                      }
                      break;
                  }
                }
                catch (Exception ex)
                {
                  throw new ClientInformationException(
                    String.Format("Ошибка при обработке атрибута {0}.{1}.", bta.Order.Value, attributeName),
                    innerException: ex,
                    caption: "Ошибка при обработке штрихкода",
                    icon: MessageBoxIcon.None);
                }
              }
              if (ba.Length > 0)
              {
                if (ba.Length != length)
                {
                  throw new ClientInformationException("Длина сформировавшегося штрих кода не соответствует длине в шаблоне. Обратитесь к администратору!", caption: "Ошибка выполнения операции", icon: MessageBoxIcon.Error);
                }
                if (ba.Length % 8 > 0)
                {
                  throw new ClientInformationException("Длина штрих кода должна быть кратна 8. Обратитесь к администратору!", caption: "Ошибка выполнения операции", icon: MessageBoxIcon.Error);
                }
                int size = ba.Length / 8;
                byte[] array = new byte[size];
                // BitArray.CopyTo puts bit index 0 into the least significant bit of each byte,
                // whereas the fields were laid out most significant bit first; the per-byte
                // reversal below restores that order.
                ba.CopyTo(array, 0);
                /* Разворот порядка битов в каждом байте */
                for (int i = 0; i < size; i++)
                {
                  // The constants exceed the int range, so this arithmetic is done in long before
                  // the cast back to byte.
                  array[i] = (byte)((array[i] * 8623620610 & 1136090292240) % 1023);
                }

                if (length != array.Length * 8)
                {
                  throw new ClientInformationException("Длина сгенерированного штрих кода не соответствует длине в шаблоне. Обратитесь к администратору!", caption: "Ошибка выполнения операции", icon: MessageBoxIcon.Error);
                }
                // The text form is the letter "p" followed by the Base64 of the packed bytes.
                barcode = "p" + Convert.ToBase64String(array);
              }
            }
            else
            {
              throw new ClientInformationException("Для рецепта не  удалось найти подходящий шаблон!", caption: "Ошибка выполнения операции", icon: MessageBoxIcon.Error);
            }
            // The barcode stays empty when the template length is zero.
            processOutput["Barcode"] = barcode;
            break;
          }
        case "GetBarcodeTemplateXmlProcess":
          // The transaction requested here is the one that GetXml takes from ServerProcessor
          // during Execute.
          process.NeedTransaction = true;
          break;
        case "GetBarcodeTemplateProcess":
          {
            DateTime? date = (DateTime?) process.GetParameterValue("ActualDate");
            int? version = (int?) process.GetParameterValue("Version");
            BARCODE_TEMPLATE result = null;
            // Only templates of the RECIPE entity are searched. A template of the requested version
            // is returned, else the first one whose date range covers the date, and null is
            // returned if none matches.
            if (templates.TryGetValue("RECIPE", out List<BARCODE_TEMPLATE> btList))
            {
              foreach (BARCODE_TEMPLATE bt in btList)
              {
                if (version.HasValue && version.Value == bt.Version.Value)
                {
                  result = bt;
                  break;
                }
                if (result == null && date.HasValue && bt.BeginDate.Value <= date.Value && (bt.EndDate.IsNull || bt.EndDate.Value >= date.Value))
                {
                  result = bt;
                }
              }
            }
            // Under the "Barcode" key this process puts the template object itself, or null, not a
            // barcode string.
            processOutput["Barcode"] = result;
            break;
          }
        default:
          base.Prepare(process, processOutput);
          break;
      }
    }

    /// <summary>
    /// For the XML process, only the template ID is fetched before the procedure is called;
    /// base.Execute then runs for every process, this one included.
    /// </summary>
    public override void Execute(Process process, ProcessOutput processOutput)
    {
      if (process.Name == "GetBarcodeTemplateXmlProcess")
      {
        BARCODE_TEMPLATE template = (BARCODE_TEMPLATE)process.Object;
        template.FetchAttributes = new PathsCollection();
        template.FetchAttributes.Add(BARCODE_TEMPLATE.siaBarcodeTemplateID);
        template.Fetch();
        string xml = GetXml(template.BarcodeTemplateID.Value, null, "stor.sp_BarcodeTemplateLoad");
        if (xml != null)
        {
          processOutput[process] = xml;
        }
        else
        {
          throw new ClientInformationException("Не удалось сформировать xml документ!", caption: "Ошибка выполнения операции", icon: MessageBoxIcon.Error);
        }
      }
      base.Execute(process, processOutput);
    }

    /// <summary>
    /// The attributes of each template are sorted by Order here, so Prepare always walks them in
    /// that order, and the templates are grouped by their entity's EntName into the map that
    /// OnStart later reads from data.
    /// </summary>
    protected override void OnLoad(Dictionary<string, object> data)
    {
      base.OnLoad(data);
      IDictionary<Guid, BARCODE_TEMPLATE> innerHashtable = GetInnerHashtable(data);
      Dictionary<string, List<BARCODE_TEMPLATE>> templates = new Dictionary<string, List<BARCODE_TEMPLATE>>();
      foreach (BARCODE_TEMPLATE template in innerHashtable.Values)
      {
        template.BarcodeTemplateAttributes.Sort(new PathsList(BARCODE_TEMPLATE_ATTRIBUTE.siaOrder));
        if (templates.TryGetValue(template.Entity.EntName.Value, out List<BARCODE_TEMPLATE> list))
        {
          list.Add(template);
        }
        else
        {
          list = new List<BARCODE_TEMPLATE>();
          list.Add(template);
          templates.Add(template.Entity.EntName.Value, list);
        }
      }
      data["templates"] = templates;
    }

    protected override void OnStart(Dictionary<string, object> data)
    {
      base.OnStart(data);
      // OnStart relies on OnLoad having stored the map; without it, the indexer would throw.
      templates = (Dictionary<string, List<BARCODE_TEMPLATE>>)data["templates"];
    }

    protected override void OnUnload()
    {
      base.OnUnload();
      templates = null;
    }

    private string GetXml(Guid id, string xml, string spName)
    {
      string result = null;
      IDbTransaction transaction = (IDbTransaction)ServerProcessor.GetTransaction(out var cancellationToken);
      using (IDbCommand sqlCommand = Parser.Current.GetCommand())
      {
        sqlCommand.Connection = transaction.Connection;
        sqlCommand.Transaction = transaction;
        sqlCommand.CommandText = spName;
        sqlCommand.CommandType = CommandType.StoredProcedure;
        sqlCommand.CommandTimeout = Configuration.LongCommandTimeout;
        sqlCommand.Parameters.Add(Parser.Current.CreateParameter("@id", id));
        sqlCommand.Parameters.Add(Parser.Current.CreateParameter("@Xml", xml));
        try
        {
          using (IDataReader dataReader = (IDataReader)SqlLogFile.ExecuteAndLog(sqlCommand, SqlCommandType.Read, cancellationToken))
          {
            while (dataReader.Read())
            {
              for (int i = 0; i < dataReader.FieldCount; i++)
              {
                // A column that is empty or not a string skips the block below and reaches the
                // throw.
                result = dataReader.GetValue(i) as string;
                if (!string.IsNullOrEmpty(result))
                {
                  StringBuilder xmlStr = new StringBuilder();
                  using (StringReader stringReader = new StringReader(result))
                  {
                    using (XmlReader reader = XmlReader.Create(stringReader))
                    {
                      XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
                      using (XmlWriter writer = XmlWriter.Create(xmlStr, settings))
                      {
                        writer.WriteNode(reader, true);
                      }
                    }
                    // A writer over a StringBuilder declares utf-16 in the XML header, so the text
                    // is rewritten to claim utf-8; continue skips the throw that follows.
                    result = xmlStr.ToString().Replace("utf-16", "utf-8");
                    continue;
                  }
                }
                throw new ClientInformationException("Не удалось сформировать xml документ!", caption: "Ошибка выполнения операции", icon: MessageBoxIcon.Error);
              }
            }
          }
        }
        catch (Exception ex)
        {
          // Every failure, including the one thrown just above, reaches the caller as a critical
          // message built from the full exception text.
          throw new ClientInformationException(ex.ToString(), caption: "Ошибка выполнения операции", icon: MessageBoxIcon.Critical, innerException: ex);
        }
      }
      return result;
    }

    #endregion Implementation

    #region Class Implementation

    public BarcodeTemplateHolder()
    {
      Description = "Холдер шаблонов для формирования штрих-кода";
      // Names the entity whose records this holder loads and caches.
      storedEntity = "PHARM.BARCODE_TEMPLATE";
      refreshMode = 3;
    }

    #region Key

    /// <summary>
    /// Static key used to look up this component.
    /// </summary>
    public static readonly ComponentKey Key = new ComponentKey("PHARM", "BarcodeTemplateHolder");

    #endregion Key

    #endregion Class Implementation
    /*f}*/
  } // End of BarcodeTemplateHolder
}
