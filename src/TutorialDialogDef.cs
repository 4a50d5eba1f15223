/*
 * Holds an id and its list of DialogModel entries.
 */
using System.Collections.Generic;
using DG.Tweening;

public class TutorialDialogDef
{
    public string id;
    public List<DialogModel> dialog;
}
