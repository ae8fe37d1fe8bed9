/*
 * Three data-free PropertyAttribute markers; only code that checks for them gives them meaning.
 */
using UnityEngine;

public class UICategoryAttribute : PropertyAttribute
{
}

public class UIEditorCategoryAttribute : PropertyAttribute
{
}

public class UIMapEditorCategoryAttribute : PropertyAttribute
{
}
