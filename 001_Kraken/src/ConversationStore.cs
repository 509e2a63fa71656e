using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using JALMELIO.Observation;


/// <summary>
/// Synchronizes the client with the current data for the player's ongoing conversations
/// and provides interface functions for manipulating that state
/// </summary>
public class ConversationStore : KrakenBaseStore<ConversationStore> {

    /// <summary>
    /// Replaced wholesale from each server response or game state; order is server order until
    /// merged into conversationsByPriority.
    /// </summary>
    public readonly ObservableList<UserConversation> userConversations;
    /// <summary>
    /// Client-injected conversations keyed by tutorial sub-step; server updates never clear this
    /// list.
    /// </summary>
    public readonly ObservableList<UserConversation> tutorialConversations;

    /// <summary>
    /// Plain list rebuilt from both observable lists on every change, so it must not be edited
    /// directly.
    /// </summary>
    public readonly List<UserConversation> conversationsByPriority;

    public ConversationStore() {

        storeTrx.Add(userConversations = new ObservableList<UserConversation>());
        storeTrx.Add(tutorialConversations = new ObservableList<UserConversation>());
        conversationsByPriority = new List<UserConversation>();

        // Hook update response
        KrakenApplication.Instance.remoteClient.AddResponseHook
            <List<UserConversation>>(
                "conversations",
                this,
                OnConversationUpdate
            );
    }

    public void OnGameStateUpdate(GameState gameState) {
        OnConversationUpdate(gameState.conversations);
    }

    /// <summary>
    /// A null list leaves the current conversations untouched, while an empty list clears them all.
    /// </summary>
    public void OnConversationUpdate(List<UserConversation> conversations) {
        if(conversations == null) {
            return;
        }

        // Clear all conversations
        userConversations.Clear();

        // Add each new conversation
        if(conversations != null) {
            userConversations.AddRange(conversations);
        }

        // Re-prioritize
        RecalculateConversationsByPriority();
    }

    /// <summary>
    /// Shared by every sort; held static so each recalculation reuses one comparer instance.
    /// </summary>
    private static UserConversationComparer conversationComparer = new UserConversationComparer();

    public void RecalculateConversationsByPriority() {
        conversationsByPriority.Clear();
        conversationsByPriority.AddRange(userConversations);
        conversationsByPriority.AddRange(tutorialConversations);

        // Tutorial entries are appended after user entries, so any tie the comparer leaves is not
        // ordered by source.
        conversationsByPriority.Sort(conversationComparer);
    }

    // Tutorial conversation functions
    public void InjectTutorialConversation(TutorialConversation tutorialConversation) {

        // A throwaway wrapper built only to compare against entries already present, so its
        // equality decides whether a duplicate is found.
        var fakeConversation = new UserConversation();
        fakeConversation.id = tutorialConversation.tutorialSubStep;
        fakeConversation.complete = false;
        fakeConversation.conversation = tutorialConversation;

        // The returned flag is true only when this call opened the transaction, so only the
        // outermost caller commits.
        var trx = tutorialConversations.BeginTransaction();
        if(tutorialConversations.Contains(fakeConversation) == false) {
            tutorialConversations.Add(fakeConversation);
            RecalculateConversationsByPriority();
        }
        if(trx) {
            tutorialConversations.CommitTransaction(false);
        }
    }

    public void RemoveTutorialConversation(TutorialConversation tutorialConversation) {

        var fakeConversation = new UserConversation();
        fakeConversation.id = tutorialConversation.tutorialSubStep;
        fakeConversation.complete = false;
        fakeConversation.conversation = tutorialConversation;

        var trx = tutorialConversations.BeginTransaction();
        // Recalculation and the tutorial recheck run only when an entry matching the wrapper was
        // actually removed.
        if(tutorialConversations.Remove(fakeConversation)) {
            RecalculateConversationsByPriority();

            // Redo tutorialization immediately (it's disabled when a user has a conversation; this
            // will kickstart it back up again if this was a tutorial that depended on the conversation to end)
            if(TutorialController.RunningInstance != null) {
                TutorialController.Instance.TryCheck(true);
            }
        }
        if(trx) {
            tutorialConversations.CommitTransaction(false);
        }
    }

    /// <summary>
    /// Returns whether or not there is a conversation pending that should take over the game.
    /// 
    /// Note, this may be stale and should only be relied on for UX decisions. Be aware of/adjust for the server-side state
    /// where appropriate
    /// </summary>
    public bool HasPendingConversation() {
        if(tutorialConversations.Count > 0) {
            return true;
        }

        // Reads the singleton instead of this instance, so the result depends on the registered
        // store.
        foreach(var userConversation in Singleton<ConversationStore>.Instance.userConversations) {
            // Only AUTOMATIC conversations count; user conversations with other trigger modes never
            // make this true.
            if(userConversation.ConcreteConversation.triggerMode == Conversation.TriggerMode.AUTOMATIC) {
                return true;
            }
        }

        return false;
    }
}
