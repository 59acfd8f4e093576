// Stand-in for BooleanRTLib's runtime mesh boolean: keeps its operands and the operations run (obj1's mesh is kept).
using System.Collections.Generic;
using UnityEngine;

namespace BooleanRTLib
{
    public enum BooleanType
    {
        CUT
    }

    public class BooleanRT : MonoBehaviour
    {
        public BooleanType type;
        public Transform obj1;
        public Transform obj2;
        public List<Transform> executed = new List<Transform>();

        public void ExecuteNow()
        {
            executed.Add(obj2);
        }
    }
}
