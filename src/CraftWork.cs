/*
 * CraftWork records one performed action: profession, action, subject, amount, station, and a set
 * of fact tags. A forage of a known berry or mushroom subject gets its fact tag in the
 * constructor. CraftTaskSpec describes a task, and its Matches checks a work against it field by
 * field before handing the final decision to CraftQuestComposer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public sealed class CraftWork
    {
        public string Profession, Action;
        public string Subject = "", Object = "", Token = "";
        public int Amount = 1, Station = 1;
        public readonly HashSet<string> Facts = new HashSet<string>();
        public long SourceUser;
        public uint SourceId;

        public CraftWork(string profession, string action, string subject = "", int amount = 1)
        {
            Profession = profession;
            Action = action;
            Subject = subject ?? "";
            Amount = amount;

            // Subjects are compared in lower case; any other subject or profession gets no fact.
            if (profession == "forager" && action == "forage")
            {
                switch (Subject.ToLowerInvariant())
                {
                    case "raspberry": case "blueberry": case "vineberry": case "blueberries": case "cloudberry":
                        Facts.Add("berry");
                        break;

                    case "mushroom": case "yellow-mushroom": case "mushroommagecap":
                    case "mushroomyellow": case "mushroomblue": case "mushroomjotunpuffs": case "mushroomsmokepuff":
                        Facts.Add("mushroom");
                        break;
                }
            }
        }
    }

    public sealed class CraftTaskSpec
    {
        public string Id, Profession, Action, Subject = "", English, HudText;
        public int Count, Station;
        public string ProgressUnit = "", ComposerTemplate, ConditionKey, GateItem = "";
        public int Kinds = 1, ConditionCount = -1, TargetIndex = -1;
        public double Multiplier = 1.0, ConditionWeight = 1.0;
        public bool Unique, Once;
        public string[] Facts = Array.Empty<string>(), Reset = Array.Empty<string>();

        /// <summary>
        /// Uses the current boss stage from CraftWorkRuntime.
        /// </summary>
        public bool Matches(CraftWork work) { return Matches(work, CraftWorkRuntime.BossStage); }

        public bool Matches(CraftWork work, int bossStage)
        {
            // An empty Subject matches any work. Otherwise it is a pipe list matched exactly, so
            // raspberry|blueberry accepts blueberry but not Blueberry. Station 0 accepts any
            // station, and every spec fact must be in the work's facts.
            return work.Profession == Profession && work.Action == Action &&
                (Subject.Length == 0 || Subject.Split('|').Contains(work.Subject)) &&
                (Station == 0 || Station == work.Station) && Facts.All(work.Facts.Contains) &&
                CraftQuestComposer.Matches(this, work, bossStage);
        }

        public CraftQuestJournal.Objective Objective { get { return new CraftQuestJournal.Objective(Id, Action, Count, Once); } }
    }
}
