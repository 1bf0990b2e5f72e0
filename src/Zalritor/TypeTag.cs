/*
 * Attaches a PentityType value to a GameObject; it has no behaviour.
 */
using UnityEngine;


namespace Zalritor {
public class TypeTag : MonoBehaviour {
	public PentityType type;

	
	
	
	

}
}
