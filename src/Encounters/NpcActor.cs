/*
 * Drives a body's Animator from the distance of the nearest player, once per frame. It sets the
 * Stand flag and the LookAt target, fires Greet on approach and again on leaving, and fires Talk
 * at random intervals while the player stays within GreetRange.
 */
using UnityEngine;

namespace PassiveTree.Encounters
{
    // A body's manners: stands up and looks at the nearest player within
    // StandRange, greets at GreetRange, waves again past ByeRange, and talks
    // now and then while the player stays close.
    public class NpcActor : MonoBehaviour
    {
        public bool AlwaysStand;
        public float StandRange = 14f;
        public float GreetRange = 6f;
        public float ByeRange = 12f;
        public float TalkEvery = 14f;

        private Animator an;
        private LookAt look;
        private bool greeted;
        private float nextTalk;

        void Start()
        {
            an = GetComponent<Animator>();
            look = GetComponent<LookAt>();
            nextTalk = Time.time + TalkEvery * 0.6f;
        }

        void Update()
        {
            if (an == null || !an.isInitialized)
            {
                return;
            }
            // The search reaches 3 m past the larger of StandRange and ByeRange, which is 17 m
            // with the defaults, so a player crossing ByeRange is still found.
            var p = Player.GetClosestPlayer(transform.position, Mathf.Max(StandRange, ByeRange) + 3f);
            // With no player found, d is float.MaxValue. That lowers Stand and, if the body had
            // greeted, fires the farewell Greet.
            float d = p != null ? Vector3.Distance(p.transform.position, transform.position) : float.MaxValue;
            an.SetBool("Stand", AlwaysStand || d < StandRange);
            if (look != null)
            {
                if (p != null && d < StandRange)
                {
                    look.SetLoockAtTarget(p.GetHeadPoint());
                }
                else
                {
                    look.ResetTarget();
                }
            }
            // The body greets below GreetRange but resets only above ByeRange. This leaves a band,
            // 6 to 12 m by default, where nothing fires again.
            if (!greeted && d < GreetRange)
            {
                greeted = true;
                an.SetTrigger("Greet");
                nextTalk = Time.time + TalkEvery;
                return;
            }
            if (greeted && d > ByeRange)
            {
                greeted = false;
                an.SetTrigger("Greet");
                return;
            }
            if (greeted && d < GreetRange && Time.time > nextTalk)
            {
                an.SetTrigger("Talk");
                // Later talks come after TalkEvery to 1.6 times TalkEvery, which is 14 to 22.4 s
                // by default.
                nextTalk = Time.time + Random.Range(TalkEvery, TalkEvery * 1.6f);
            }
        }

        public void Talk()
        {
            if (an != null)
            {
                an.SetTrigger("Talk");
                nextTalk = Time.time + TalkEvery;
            }
        }
    }
}
