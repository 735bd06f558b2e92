using UnityEngine;

/// <summary>
/// Each call flips the panel Animator's "show" bool and sets the click-outside object active to
/// match, so the two stay in step.
/// </summary>
public class StatisticsAnimator : MonoBehaviour
{
    public GameObject panelMenu;
    public GameObject clickOutsideMenu;
    public void ShowStatisticsMenu()
    {
        if (panelMenu != null)
        {
            Animator animator = panelMenu.GetComponent<Animator>();
            if (animator != null)
            {
                // Reading the current value lets one method both open and close. When it is false,
                // "show" becomes true and clickOutsideMenu turns on; when it is true, both turn
                // off.
                var state = animator.GetBool("show");
                animator.SetBool("show", !state);
                clickOutsideMenu.SetActive(!state);
            }
        }
    }
}
