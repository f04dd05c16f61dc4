/*
 * Declares which Save notifications this handler receives, namely for seven pharmacy reference
 * entities, and adds no behaviour of its own beyond those keys.
 */
using System.Collections.Generic;

using GEst.Common;


namespace PHARM.Server
{
  /// <summary>
  /// Слушатель Save события для сущностей аптечного справочника
  /// </summary>
  public class SaveNotifyHandler : BaseHandler
  {/*{C*/


    /// <summary>
    /// Each key pairs the Save process with an entity name; the keys from the base handler are kept
    /// and these are appended.
    /// </summary>
    public override List<ProcessKey> GetNotifyKeys()
    {
      List<ProcessKey> result = base.GetNotifyKeys();
      result.Add(new ProcessKey("Save", "PHARM.BILL_OF_GOODS"));
      result.Add(new ProcessKey("Save", "PHARM.C_TRN"));
      result.Add(new ProcessKey("Save", "PHARM.MEDICAL_FACTORS"));
      result.Add(new ProcessKey("Save", "PHARM.C_MNN"));
      result.Add(new ProcessKey("Save", "PHARM.MEDICAMENT_PRODUCER"));
      result.Add(new ProcessKey("Save", "PHARM.MEDICATION_FORMS"));
      result.Add(new ProcessKey("Save", "PHARM.DOSE_VIEW"));

      return result;
    }
    #region Class Implementation
    
    public SaveNotifyHandler(){}

    #endregion Class Implementation
  /*C}*/
  }
} // End of PHARM.Server
