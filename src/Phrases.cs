/*
 * Turns a creature's kind, load, mood and sleep or startle flags into the text it shows: a title
 * with the rounded load, a one-line feeling, the idle lines for its state and the lines for a
 * brain event. Every lookup goes through State and K, which map the inputs onto table rows and
 * columns. Pick then chooses one line at random from whatever set comes back.
 */
using System;
using System.Globalization;

namespace TaskbarCreatures
{
    /// <summary>
    /// Everything the creatures say. States are indexed 0-4 by (int)Mood,
    /// then 5 for asleep and 6 for startled; one string per state holds
    /// its lines separated by '|', which keeps the tables small.
    /// </summary>
    internal static class Phrases
    {
        /// <summary>
        /// Seeded once when the type loads and shared by every Pick call.
        /// </summary>
        static readonly Random Rng = new Random();

        /// <summary>
        /// Holds one word per state in State's order 0-6; Title and Feeling both index it.
        /// </summary>
        static readonly string[] Words =
        {
            "여유로워요", "편안해요", "바빠요", "힘들어요", "벅차요!", "쿨쿨 자는 중", "깜짝 놀랐어요",
        };

        // [kind][state]
        static readonly string[][] Said =
        {
            new[]
            {
                "한가해요, 냥~|오늘은 여유로워요|꼬리 흔들며 쉬는 중이에요",
                "적당히 일하고 있어요|이 정도면 편안해요|차분하게 계산 중이에요",
                "열심히 계산하는 중이에요!|바쁘다 바빠, 냥!|일이 꽤 많네요",
                "조금 힘들어요…|열이 오르는 것 같아요|땀이 나기 시작했어요",
                "너무 많아요! 도와주세요!|머리가 빙글빙글 돌아요|작업을 좀 줄여 주실래요?",
                "쿨쿨… 냥…|조용해서 낮잠 자요|Zzz…",
                "앗, 깜짝이야!|냥?! 누구세요?|벌써 일할 시간이에요?",
            },
            new[]
            {
                "기억할 자리가 넉넉해요|머릿속이 가벼워요|빈 자리가 많아요, 음메~",
                "적당히 채워져 있어요|기억을 잘 정리하고 있어요|이 정도면 괜찮아요",
                "기억할 게 많아지고 있어요|머릿속이 꽤 찼어요|부지런히 담는 중이에요",
                "자리가 모자라기 시작해요…|머리가 무거워요|창을 몇 개 닫아 줄래요?",
                "꽉 찼어요! 더는 못 담아요!|머리가 터질 것 같아요|프로그램을 좀 닫아 주세요!",
                "쿨쿨… 음메…|양 한 마리, 양 두 마리…|조용히 쉬는 중이에요",
                "음메?! 깜짝이야!|앗, 다시 일할 시간이에요?|어라, 돌아오셨네요!",
            },
        };

        // [kind][FellAsleep, WokeUp, Strained, Overwhelmed]
        static readonly string[][] Events =
        {
            new[]
            {
                "조용하네요… 잠깐 눈 붙일게요|하암~ 낮잠 잘게요, 냥|할 일이 없으니 좀 잘게요",
                "냥! 다시 일할게요|어서 오세요! 깼어요|하암, 잘 잤다!",
                "일이 갑자기 많아졌어요!|열이 나요, 조금 버거워요|뭔가 바쁘게 돌고 있어요",
                "으아, 너무 바빠요!|한계예요! 뭔가 무거운 게 돌고 있어요|머리가 빙글빙글해요!",
            },
            new[]
            {
                "조용하네요… 잠깐 쉴게요|하암~ 저도 눈 좀 붙일게요, 음메|양을 세다 보니 졸려요",
                "음메! 다시 기억할게요|돌아오셨네요! 깼어요|하암, 잘 잤어요!",
                "기억할 게 갑자기 늘었어요!|자리가 빠듯해지고 있어요|머리가 묵직해져요",
                "메모리가 꽉 찼어요!|더는 못 담아요! 창을 좀 닫아 주세요|머리가 터질 것 같아요!",
            },
        };

        public static string Title(CreatureKind kind, double load, Mood mood, bool asleep, bool startled)
        {
            // Example: a CPU creature at 42.5%, Busy and awake, gives its name, " · CPU 42% · "
            // and the word at index 2.
            return Name(kind) + " · " + (kind == CreatureKind.Cpu ? "CPU " : "RAM ")
                + Math.Round(load).ToString(CultureInfo.InvariantCulture) + "% · " + Words[State(mood, asleep, startled)];
        }

        public static string Feeling(CreatureKind kind, Mood mood, bool asleep, bool startled)
        {
            return Name(kind) + "는 지금 " + Words[State(mood, asleep, startled)];
        }

        public static string[] Lines(CreatureKind kind, Mood mood, bool asleep, bool startled)
        {
            // Split builds a new array on every call, so callers may keep or change it.
            return Said[K(kind)][State(mood, asleep, startled)].Split('|');
        }

        public static string[] EventLines(CreatureKind kind, BrainEvent ev, Mood mood)
        {
            int i;
            // Stress picks the Overwhelmed column only when the mood is Overwhelmed or above, and
            // otherwise the Strained one.
            if (ev == BrainEvent.FellAsleep)
                i = 0;
            else if (ev == BrainEvent.WokeUp)
                i = 1;
            else if (ev == BrainEvent.GotStressed)
                i = mood >= Mood.Overwhelmed ? 3 : 2;
            else
                return new string[0];
            // Any other event returns an empty array, which Pick turns into an empty string.
            return Events[K(kind)][i].Split('|');
        }

        public static string Pick(string[] lines)
        {
            if (lines == null || lines.Length == 0)
                return "";
            return lines[Rng.Next(lines.Length)];
        }

        static string Name(CreatureKind kind)
        {
            return kind == CreatureKind.Cpu ? "칩이" : "램이";
        }

        static int K(CreatureKind kind)
        {
            return kind == CreatureKind.Cpu ? 0 : 1;
        }

        // Sleep outranks a startle, which outranks the mood.
        static int State(Mood mood, bool asleep, bool startled)
        {
            // The mood is clamped to 0-4, so Words and Said are never indexed past their ends.
            return asleep ? 5 : startled ? 6 : Math.Max(0, Math.Min(4, (int)mood));
        }
    }
}
