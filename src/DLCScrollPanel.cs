/*
 * Pages a horizontal scroll panel one step at a time through arrow buttons, the mouse wheel and a
 * repeating timer, animating each move with a named ValueAnimator tween. Start turns the count of
 * visible children into a step count and a step width. The currentScrollStep setter turns a target
 * step into a tween from the current position. Hovering the blocking panel or disabling the
 * component stops timer moves.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class DLCScrollPanel : UICustomControl {
    [SerializeField]
    public UIScrollablePanel m_scrollPanel;

    [SerializeField]
    public UIPanel m_autoScrollBlockingPanel;

    [SerializeField]
    public float m_autoScrollInterval = 5f;

    [SerializeField]
    public UIButton m_next;

    [SerializeField]
    public UIButton m_previous;

    [SerializeField]
    public int m_visibleItems;

    [SerializeField]
    public string m_animationName = "ScrollStep";

    /// <summary>
    /// Returns the target rather than the on-screen position, so two quick next presses advance two
    /// steps from where the first was heading.
    /// </summary>
    private int currentScrollStep {
        get {
            return m_targetStep;
        }
        set {
            m_targetStep = Mathf.Clamp(value, 0, m_scrollSteps - 1);

            // Duration grows with distance: jumping from step 4 to 0 takes 4 × 0.4 = 1.6 with
            // autoscroll allowed, or 4 × 0.1 = 0.4 while hovered.
            int hops = Mathf.Abs(currentActualScrollStep - value);
            int targetStep = Mathf.Clamp(value, 0, m_scrollSteps - 1);
            float from = m_scrollPanel.scrollPosition.x;
            float to = targetStep * m_scrollStepDistance;
            float duration = m_canAutoScroll ? m_autoScrollInterpSpeed * hops : m_manualScrollInterpSpeed * hops;
            // Cancelling leaves one tween writing scrollPosition, and the new tween starts from
            // the current x, so an interrupted move continues smoothly.
            if(ValueAnimator.IsAnimating(m_animationName)) ValueAnimator.Cancel(m_animationName);

            ValueAnimator.Animate(m_animationName, (val) => {
                m_scrollPanel.scrollPosition = new Vector2(val, 0f);
                RefreshArrows();
            }, new AnimatedFloat(from, to, duration));
        }
    }

    private int currentActualScrollStep {
        get {
            float scrollPosition = m_scrollPanel.scrollPosition.x;
            scrollPosition /= m_scrollStepDistance;
            int result = Mathf.Clamp(Mathf.RoundToInt(scrollPosition), 0, m_scrollSteps - 1);
            return result;
        }
    }

    private void RefreshArrows() {
        int currentStep = currentActualScrollStep;
        m_previous.isEnabled = currentStep > 0;
        m_next.isEnabled = currentStep < m_scrollSteps - 1;
    }

    private void Awake() {
        m_next.eventClick += OnNext;
        m_previous.eventClick += OnPrev;
        m_scrollPanel.eventScrollPositionChanged += OnScrolled;

        m_scrollPanel.eventMouseWheel += OnMouseWheeled;
        m_autoScrollBlockingPanel.eventMouseEnter += OnMouseEntered;
        m_autoScrollBlockingPanel.eventMouseLeave += OnMouseLeft;
    }

    private void OnScrolled(UIComponent comp, Vector2 v) {
        RefreshArrows();
    }

    private void Start() {
        RefreshArrowAvailability();

        int itemCount = 0;
        foreach(var child in m_scrollPanel.components) {
            if(child.isVisible) itemCount++;
        }

        // Example: 8 visible children with 3 shown at once give 6 steps; a view 1200 wide in a
        // panel 450 wide gives (1200 − 450) / 5 = 150 per step. Three or fewer children give a
        // distance of 0.
        m_scrollSteps = itemCount - m_visibleItems + 1;
        if(m_scrollSteps > 1) {
            m_scrollStepDistance = (m_scrollPanel.CalculateViewSize().x - m_scrollPanel.width) / (float)(m_scrollSteps - 1);
        } else {
            m_scrollStepDistance = 0f;
        }
        RefreshArrows();

        InvokeRepeating("AutoScroll", m_autoScrollInterval, m_autoScrollInterval);
    }

    private void RefreshArrowAvailability() {
        // The 6-unit margin keeps the arrows hidden when the content overflows only slightly.
        m_arrowsAvailable = m_scrollPanel.CalculateViewSize().x > m_scrollPanel.width + 6;
        m_next.isVisible = m_arrowsAvailable;
        m_previous.isVisible = m_arrowsAvailable;
    }

    private void OnNext(UIComponent comp, UIMouseEventParameter p) {
        currentScrollStep++;
    }

    private void OnPrev(UIComponent comp, UIMouseEventParameter p) {
        currentScrollStep--;
    }

    private void OnEnable() {
        EnableAutoscrolling();
    }

    private void OnDisable() {
        DisableAutoscrolling();
    }

    private void OnMouseEntered(UIComponent comp, UIMouseEventParameter p) {
        DisableAutoscrolling();
    }

    private void OnMouseLeft(UIComponent comp, UIMouseEventParameter p) {
        EnableAutoscrolling();
    }

    private void EnableAutoscrolling() {
        m_canAutoScroll = true;
    }

    private void DisableAutoscrolling() {
        m_canAutoScroll = false;
    }

    public void OnMouseWheeled(UIComponent c, UIMouseEventParameter p) {
        // Accumulate deltas, as for smooth scrolling deltas may be less than 1.
        m_accumulatedMouseWheelDelta += p.wheelDelta;
        // A negative delta moves to the next step: three deltas of -0.4 reach -1.2, advance one
        // step and keep -0.2.
        while(m_accumulatedMouseWheelDelta <= -1f) {
            currentScrollStep++;
            m_accumulatedMouseWheelDelta += 1f;
        }
        while(m_accumulatedMouseWheelDelta >= 1f) {
            currentScrollStep--;
            m_accumulatedMouseWheelDelta -= 1f;
        }
    }

    private void AutoScroll() {
        if(m_arrowsAvailable && m_canAutoScroll) {
            // At the last step the timer wraps back to 0, animating over every hop at the slower
            // speed.
            if(currentScrollStep >= m_scrollSteps - 1) {
                currentScrollStep = 0;
            } else {
                currentScrollStep++;
            }
        }
    }

    private int m_scrollSteps;
    private float m_scrollStepDistance;
    private bool m_arrowsAvailable;
    private bool m_canAutoScroll;

    private float m_accumulatedMouseWheelDelta;

    //The target step for a smooth transition between steps
    private int m_targetStep;

    //The interpolation speed when scrolling.
    private readonly float m_autoScrollInterpSpeed = 0.4f;
    private readonly float m_manualScrollInterpSpeed = 0.1f;
}
