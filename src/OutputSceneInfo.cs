/*
 * Offers static helpers that read or write fields by name through reflection, and on Awake builds
 * an indented text dump of chosen scene objects. Each object contributes its transform values,
 * then its components' public fields inside braces, then its children recursively inside brackets.
 * The tab and tabcount fields hold the current indent for the whole recursion, so each
 * IncrementTab must be matched by a DecrementTab.
 */
using UnityEngine;
using System;
using System.Reflection;
using System.Collections.Generic;

public class OutputSceneInfo : MonoBehaviour
{
	public GameObject[] objectsToOutput;
	
	string tab ="";
	int tabcount =0;
	
	/// <summary>
	/// The as-cast yields null both when the field is not found and when its value is not a T.
	/// </summary>
	public static T GetReference<T>(System.Object inObj, string fieldName) where T : class
	{
		return GetField(inObj, fieldName) as T;
	}
	
	/// <summary>
	/// The unboxing cast throws NullReferenceException when the field is missing and
	/// InvalidCastException when the boxed value is not exactly T.
	/// </summary>
	public static T GetValue<T>(System.Object inObj, string fieldName) where T : struct
	{
		return (T)GetField(inObj,fieldName);
	}
 
	public static void SetField(System.Object inObj, string fieldName, System.Object newValue)
	{
		// GetField with no binding flags finds only public fields; a name that isn't found is
		// ignored without error.
		FieldInfo fieldInfo = inObj.GetType().GetField(fieldName);
		if (fieldInfo != null)
		{
			fieldInfo.SetValue(inObj, newValue);
		}
	}
	
	private static System.Object GetField(System.Object inObj, string fieldName)
	{
		System.Object returnObject = null;
		FieldInfo fieldInfo = inObj.GetType().GetField(fieldName);
		if (fieldInfo != null)
		{
			returnObject = fieldInfo.GetValue(inObj);
		}
		return returnObject;
	}
	private void Awake()
	{
		string str = "";
		
		if (objectsToOutput.Length > 0)
		{
			foreach (GameObject go in objectsToOutput)
			{	
				BuildDebugString(go, ref str);
			}
		}
		else
		{
			// With no objects listed, only the first parentless object in the returned array is
			// dumped, because of the break.
			foreach (GameObject go in GameObject.FindObjectsOfType(typeof(GameObject)))
			{
				if(go.transform.parent == null)
				{
					BuildDebugString(go, ref str);
					break;
				}
			}
		}
		
		str += "end";
	}
	
	/// <summary>
	/// Rebuilds the indent from scratch as four spaces per level, e.g. tabcount 2 gives eight
	/// spaces.
	/// </summary>
	private void IncrementTab()
	{
		tabcount++;
		tab = string.Empty;
		for(int i =0; i < tabcount; i++)
		{
			tab += "    ";				
		}	
	}
	
	private void DecrementTab()
	{
		tabcount--;
		tab = string.Empty;
		for(int i =0; i < tabcount; i++)
		{
			tab += "    ";				
		}	
	}
	
	private void BuildDebugString(GameObject pObject, ref string debugString)
	{		
		// The rotation line prints the quaternion's x, y and z, not Euler angles, and leaves out
		// w.
		debugString += tab + pObject.name + "\n" +
				tab + pObject.transform.position.x + ", " + pObject.transform.position.y + ", " + pObject.transform.position.z + "\n"
				+tab + pObject.transform.rotation.x+ ", "+ pObject.transform.rotation.y+ ", "+ pObject.transform.rotation.z+ "\n" +
				tab + pObject.transform.localScale.x + ", " + pObject.transform.localScale.y + ", " + pObject.transform.localScale.z + "\n" + tab +"{\n" ;
            
		// This level covers the component block; the second increment below nests the children one
		// deeper, and the two decrements at the end undo them in reverse.
		IncrementTab();
		
		BuildDebugStringComponents(pObject, ref debugString);
		
		debugString += "\n" + tab + "[\n" ;
		IncrementTab();
		
		List<Transform> objects = new List<Transform>();
		
		foreach(Transform trans in pObject.transform)
		{
			objects.Add(trans);
		}
		
		// Compares t2 to t1, so children are listed in descending name order, e.g. "B" before "A".
		objects.Sort(delegate(Transform t1, Transform t2) { return t2.name.CompareTo(t1.name); });
		
		foreach(Transform trans in objects)
		{
			BuildDebugString(trans.gameObject, ref debugString);
			debugString += "\n" + tab+ ",\n";
		}
		 
		DecrementTab();	
		debugString += "\n" + tab + "]\n";	
				
		DecrementTab();	
		debugString += "\n" + tab + "}\n";
	}
	
	private void BuildDebugStringComponents(GameObject pObject, ref string debugString)
	{
		Component[] components = pObject.GetComponents<Component>();
		
		Array.Sort(components, delegate(Component c1, Component c2) { return c1.name.CompareTo(c2.name); });
		
		for (int i = 0; i < components.Length; i++)
		{
			Component comp = components[i];
			// A null entry stands for a missing script and is reported by its index.
			if(comp == null)
			{
				debugString += tab + pObject.name + " has an empty script attached in position: " + i;
			}
			else
			{
				Type type = comp.GetType();
			
				debugString += tab + comp + "\n" + tab + "{\n";
			
				IncrementTab();
			
				// Only public fields are read; string, int, bool and float print their values,
				// while any other type prints just its type name.
				FieldInfo[] fields = type.GetFields();
			
				foreach (FieldInfo field in fields)
				{
					object tmp = field.GetValue(comp);
					if (field.FieldType == typeof(string))
						debugString += tab + field.Name + " : " + (tmp as string) + "\n";
					else if (field.FieldType == typeof(int))
						debugString += tab + field.Name + " : " + (int)tmp + "\n";
					else if (field.FieldType == typeof(bool))
						debugString += tab + field.Name + " : " + (bool)tmp + "\n";
					else if (field.FieldType == typeof(float))
						debugString += tab + field.Name + " : " + (float)tmp + "\n";
					else debugString += tab + field.Name + " : " + field.FieldType + "\n";
				}
				DecrementTab();	
			
				debugString += tab + "\n" + tab + "}\n";
			}
		}
	}
}
