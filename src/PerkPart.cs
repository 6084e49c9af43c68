using UnityEngine;

/// <summary>
/// Perk part. This component is attached to perks parts on player's model. 
/// It involves rules when to hide or show itself depending on what perks player has into consideration.
/// </summary>
public class PerkPart : MonoBehaviour {

	/// <summary>
	/// The rules when it is better to show this perk part.
	/// </summary>
	[SerializeField]
	private PerkShowHideRule[] showList;
	
	/// <summary>
	/// The rules when it better to hide this perk part.
	/// </summary>
	[SerializeField]
	private PerkShowHideRule[] hideList;
	
	/// <summary>
	/// Forces to not show perk part in killcam drop
	/// </summary>
	[SerializeField]
	public bool doNotDrop = false;
	
	[System.Serializable]
	public class PerkShowHideRule {
		/// <summary>
		/// Defines what perk needs to be on or off for this rule to triggered 
		/// </summary>
		public PerkType type;
		
		/// <summary>
		/// Perk of the same type could be leveled up, so this one determines specific! level (starts from 1).
		/// </summary>
		public int level;
	}
	
	/// <summary>
	/// Show rules are checked first, so a perk matching both lists shows the part; with no match,
	/// the active state stays as it was.
	/// </summary>
	public void ShowHide(PerkType forPerk, int ofLevel) {
		foreach(PerkShowHideRule rule in showList) {
			// Level 0, in the call or the rule, matches any level.
			if (forPerk == rule.type && (ofLevel == 0 || rule.level == 0 || ofLevel == rule.level)) {
				this.gameObject.SetActive(true);
				return;
			}
		}
		foreach(PerkShowHideRule rule in hideList) {
			if (forPerk == rule.type && (ofLevel == 0 || rule.level == 0 || ofLevel == rule.level)) {
				this.gameObject.SetActive(false);
				return;
			}
		}
	}

	public void Hide() {
		this.gameObject.SetActive(false);
	}
	
	/// <summary>
	/// Hides the part if any show rule names the wide-view perk, whatever its level.
	/// </summary>
	public void HideGoggles() {
		foreach(PerkShowHideRule rule in showList) {
			if (rule.type == PerkType.PLAYER_WIDE_VIEW) {
				this.gameObject.SetActive(false);
				return;
			}
		}
	}
}
