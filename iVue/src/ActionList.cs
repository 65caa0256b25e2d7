/*
 * Holds a queue of actions and runs them in the order they were added, picking each one's concrete
 * class from its Type and calling its Run. Other code fills and clears the shared static instance
 * myList. Add appends to the queue. Run drains it from the front, stops at the first failure and
 * empties the list before returning. CancelRun asks each still-queued action to cancel without
 * removing it.
 */
using System;
using System.Collections.Generic;
using Priridex.Actions;
using Priridex.Logging;

namespace Priridex
{
  public class ActionList
  {
    /// <summary>
    /// Run reads these values from each action's Type to choose the cast; UNKNOWN, or any value not
    /// listed, makes Run stop and report failure.
    /// </summary>
    public enum ACTIONTYPE
    {
      UNKNOWN = 0,
      FILE_DOWNLOAD,
      MEDIA_DOWNLOAD,
      UPDATE_DOWNLOAD,
      FILE_DELETE,
      SYSTEM_CONFIG
    }
    private List<Priridex.Actions.Action> myActions = new List<Actions.Action>();

    public static ActionList myList = new ActionList();

    /// <summary>
    /// Returns false only if List.Add throws; the exception is logged, not propagated.
    /// </summary>
    public bool Add( Actions.Action newAction)
    {
      bool result = false;
      try
      {
        myActions.Add(newAction);
        result = true;
      }
      catch (Exception addException)
      {
        LogManager.Log(LoggingLevel.LOG_ERROR, "Exception adding action to list : " + addException.Message);
      }

      return result;
    }

    public bool Run()
    {
      bool result = true;
      int actionCount = 0;

      try
      {

        LogManager.Log(LoggingLevel.LOG_INFO, "Processing " + myActions.Count.ToString() + " actions");

        // The loop ends when the list is empty or the previous action returned false, so actions
        // queued after a failure never run.
        while ((myActions.Count > 0) && (result))
        {
          // Each case assumes Type matches the concrete class; a mismatch throws
          // InvalidCastException, which the catch below turns into a failed run.
          ACTIONTYPE type = myActions[0].Type;
          switch (type)
          {
            case ACTIONTYPE.FILE_DOWNLOAD:
              {
                result = ((ActionDownload)myActions[0]).Run();
                break;
              }

            case ACTIONTYPE.MEDIA_DOWNLOAD:
              {
                result = ((ActionMedia)myActions[0]).Run();
                break;
              }

            case ACTIONTYPE.UPDATE_DOWNLOAD:
              {
                result = ((ActionUpdate)myActions[0]).Run();
                break;
              }

            case ACTIONTYPE.FILE_DELETE:
              {
                result = ((ActionDelete)myActions[0]).Run();
                break;
              }

            case ACTIONTYPE.SYSTEM_CONFIG:
              {
                result = ((ActionSetConfig)myActions[0]).Run();
                break;
              }

            default:
              { 
                LogManager.Log(LoggingLevel.LOG_INFO, "Action type unknown (" + ((int)type).ToString() + ")");
                result = false;
                break; 
              }
          }
          // The front action is removed whether or not it succeeded, so a failed action is not
          // retried; only successes are counted.
          myActions.RemoveAt(0);
          if (result)
          {
            actionCount++;
          }
        }
      }
      catch (Exception runException)
      {
        LogManager.Log(LoggingLevel.LOG_ERROR, "Exception running action list : " + runException.Message);
        result = false;
      }

      // Discards whatever a failure or exception left behind, so the next Run starts from an empty
      // list.
      Clear();

      // Logged at the important level only when at least one action succeeded. For example, two
      // successes followed by a failure log "Processed 2" as important, and Run returns false.
      if (actionCount > 0)
      {
        LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Processed " + actionCount.ToString() + " actions successfully");
      }
      else
      {
        LogManager.Log(LoggingLevel.LOG_INFO, "Processed " + actionCount.ToString() + " actions successfully");
      }

      return result;
    }

    public void CancelRun()
    {
      try
      {
        if (myActions.Count > 0)
        {
          LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Cancelling " + myActions.Count.ToString() + " outstanding actions");
          // None of the actions are removed here, and an exception from one Cancel stops the
          // cancellation of the rest.
          for (int i = 0; i < myActions.Count; i++)
          {
            myActions[i].Cancel();
          }
        }
      }
      catch (Exception cancelException)
      {
        LogManager.Log(LoggingLevel.LOG_ERROR, "Exception cancelling action : " + cancelException.Message);
      }
    }
    public void Clear()
    {
      myActions.Clear();
    }
  }
}
