using UnityEngine;

public class StateMachine
{
    public delegate void State();

    private State currentState;
    private State nextState;
    private bool enterState = true;
    private bool exitState;
    private float timeInState;

    public StateMachine(State initialState)
    {
        currentState = initialState;
    }

    public bool EnterState { get { return enterState; } }
    public bool ExitState { get { return exitState; } }
    public float TimeInState { get { return timeInState; } }

    // Queued: the next Update runs the old state once more with ExitState, the one after it starts the new state with EnterState
    // (so that what the old state's exit started, e.g. a level load, has finished when the new state begins).
    public void SwitchState(State state_back)
    {
        nextState = state_back;
    }

    public void Update()
    {
        Update(Time.deltaTime);
    }

    public void Update(float deltaTime)
    {
        if (nextState != null)
        {
            State next = nextState;
            exitState = true;
            currentState();
            exitState = false;
            currentState = next;
            nextState = null;
            enterState = true;
            timeInState = 0f;
            return;
        }
        currentState();
        enterState = false;
        timeInState += deltaTime;
    }
}
