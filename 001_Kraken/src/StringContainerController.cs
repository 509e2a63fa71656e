/*
 * A singleton component holding string container assets for items, villager chat bubbles, tasks,
 * login and emoji, all set on the component.
 */
using UnityEngine;
using JALMELIO;

public class StringContainerController : SingletonBehaviour<StringContainerController>
{
    public ItemStringContainer itemStringContainer;
    public VillagerChatBubbleContainer villagerChatBubbleStringContainer;
    public TaskStringContainer taskStringContainer;
    public LoginStringContainer loginStringContainer;
    public EmojiStringContainer emojiStringContainer;
}
