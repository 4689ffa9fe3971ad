/*
 * Builds one step of a four-step exchange with a captive: a prompt and four answers, one of them
 * right and the rest taken from fixed wrong-answer tables. Each faction profile holds eight lines
 * that alternate prompt and correct reply, so step n uses entries 2n and 2n+1. A variant of 0 or 1
 * chooses both the slot of the correct answer and the wrong table that fills the other slots.
 * Refusal and HostileBiome return fixed lines chosen by a wrapped or clamped index.
 */
using System;

namespace ValheimSquad
{
    // Four-step persuasion exchange with a detained character.
    public static class PrisonDialogueStory
    {
        /// <summary>
        /// Answers always has four entries, and Correct is the index in Answers of the right one,
        /// equal to the slot chosen for the step.
        /// </summary>
        public sealed class Step { public string Prompt; public string[] Answers; public int Correct; }

        /// <summary>
        /// One row per variant and one column per step, giving the slot (0 to 3) for the correct
        /// answer. Each row is a permutation of 0 to 3, so over four steps the right answer sits in
        /// every slot once.
        /// </summary>
        static readonly int[][] positions =
        {
            new[] { 0, 2, 1, 3 },
            new[] { 2, 1, 3, 0 }
        };

        /// <summary>
        /// Indexed by faction after clamping. Each row must keep eight lines, because step 3 reads
        /// index 7 as its correct answer.
        /// </summary>
        static readonly string[][] profiles =
        {
            new[]{"Não troco uma prisão por outra.","Você vai conservar sua dignidade.","Não quero ser usado como escudo.","Preciso de um companheiro, não de alguém descartável.","Promessas são fáceis deste lado das grades.","Não espero confiança imediata; ela precisa ser construída.","E por que eu deveria arriscar de novo?","Porque existe uma chance de recomeçar, sem fingir que será fácil."},
            new[]{"Sou um Andarilho. Deixei para trás as lealdades que me diziam por onde andar.","Você escolhe o seu caminho. Estou oferecendo companhia.","Não tenho riqueza nem um grande nome para oferecer.","Sua experiência de sobreviver já tem valor para o grupo.","Já vi muitos abandonarem os feridos quando o perigo chegou.","Quero que cuidemos uns dos outros, inclusive quando alguém cair.","Se eu sair daqui, não será para ganhar outra corrente.","Então venha como companheiro, não como propriedade."},
            new[]{"Sou um Jurado de Odin. As Valquírias me trouxeram e ainda carrego o juramento que fiz.","Você pode continuar fiel à sua palavra e lutar ao nosso lado.","Você fala de união. O que espera de mim numa luta?","Que lute com coragem e responsabilidade, não por crueldade.","Por que eu deveria confiar na palavra de quem me mantém preso?","Não tenho como exigir sua confiança; só posso provar minhas intenções.","Um juramento exige mais do que uma saída fácil.","Então julgue meus atos, sem fazer uma promessa que não possa cumprir."},
            new[]{"Um Vigia de Heimdall deveria reconhecer o perigo. Ainda assim, vim parar aqui.","Uma derrota não apaga o que você sabe sobre proteger os outros.","Vai querer que eu ataque sem pensar, só porque mandou?","Quero seu julgamento e sua atenção, não obediência cega.","Quem mantém a guarda quando todos decidem descansar?","Vamos dividir a responsabilidade pela segurança do grupo.","Não quero trocar estas grades por uma morte anunciada.","Então avancemos com prudência, sem prometer que o perigo desaparecerá."},
            new[]{"Entrei para os Traidores do Corvo porque cansei de lutar as guerras de Odin.","Aqui você pode escolher por que vale a pena lutar.","Não sou um herói e não vou fingir que sou.","Não preciso de um herói; preciso de alguém disposto a cooperar.","Já me prometeram abrigo antes. Acabei lutando por migalhas.","Não vou chamar exploração de oportunidade. Todos terão suas necessidades consideradas.","E quando a próxima viagem der errado?","Vamos lidar com o problema juntos, em vez de escolher alguém para abandonar."},
            new[]{"A Presa Rubra ainda tem contas com o Acorrentado. Foi ele que matou Hervor.","Dê tempo ao grupo para reunir forças. Há muito caminho até o extremo norte.","Você saberia ouvir alguém que prefere observar antes de agir?","Sua paciência pode evitar uma luta que não precisamos travar.","Muitos caçam só para mostrar força. Não caminho com essa gente.","Quero sobreviver com o grupo, não transformar cada encontro numa demonstração.","Se eu aceitar, não quero ser arrastado para uma caçada sem sentido.","Então ajude a escolher os riscos que realmente vale a pena enfrentar."},
            new[]{"Os Corvos de Hugin escutam muitas promessas. A sua é mais uma.","Então faça perguntas e julgue o que minha proposta realmente significa.","Quer minha lâmina ou só aquilo que eu sei?","Quero um companheiro que possa pensar e contribuir com o grupo.","Conhecimento costuma atrair quem só quer tirar vantagem.","Sua experiência não faz de você uma ferramenta descartável.","E se eu descobrir algo que você não queira ouvir?","Prefiro uma verdade incômoda a continuar seguindo um erro."},
            new[]{"Vim com a Companhia de Njord para descobrir o que existe além das rotas conhecidas.","Ainda há lugares que podemos mapear juntos.","Seus planos têm alguma coisa além de procurar a próxima luta?","Um grupo também precisa de preparo, recursos e caminhos seguros.","Já vi bons acordos virarem desculpa para explorar alguém.","Os termos precisam ser claros, sem esconder exigências para depois.","O que garante que você vai cumprir o que diz?","Não há garantia numa frase. Minha palavra terá de ser sustentada pelos meus atos."},
            new[]{"Sobrevivi às cinzas. Não tenho paciência para grandes promessas.","Não vou prometer grandeza; estou propondo ajuda mútua para sobreviver.","Quando o fogo cerca uma posição, coragem sozinha não basta.","Então precisamos saber quando lutar e quando procurar uma saída.","Muitos chamam os Exilados de problema antes mesmo de nos conhecer.","Prefiro conhecer seus atos a decidir por um nome.","Não quero recomeçar para acabar sendo descartado de novo.","Quero que faça parte do grupo, inclusive quando as coisas ficarem difíceis."},
            new[]{"Marchei até as Terras Cinzentas com a Legião. Nas ruínas de Fader, vi um reino que ainda podia ser reerguido.","Posso oferecer um lugar no esquadrão e um objetivo que você ajude a escolher.","Você espera gratidão só porque pode abrir uma porta?","Não. Uma chave não compra lealdade.","E se eu discordar de você?","Discordar não precisa transformar alguém em inimigo ou propriedade.","Está pedindo que eu abandone uma vida inteira de certezas.","Estou oferecendo outro caminho, não fingindo que mudar será simples."},
            new[]{"A Vanguarda ainda marcha por Yagluth. Por que eu abandonaria a coroa agora?","Você pode decidir se ainda vale a pena morrer por ela. Posso oferecer cooperação.","Vi gente morrer acreditando em um destino grandioso.","Não preciso de um destino grandioso para valorizar quem caminha comigo.","Acha que algumas palavras vão apagar tudo o que vivi?","Não. O que viveu merece ser levado a sério, não apagado por conveniência.","Se eu aceitar, será por escolha minha.","É uma escolha sua. Não vou confundir companhia com submissão."}
        };
        /// <summary>
        /// Wrong answers for variant 0, one row per step with three entries each. Build takes them
        /// in order to fill the non-correct slots from left to right.
        /// </summary>
        static readonly string[][] wrongA =
        {
            new[]{"Você me deve obediência por estar vivo.","Sua facção não tem mais valor algum.","Aceite logo e pare de desperdiçar meu tempo."},
            new[]{"Só preciso de alguém para receber os golpes primeiro.","Pensar será problema meu, não seu.","Não me importo com o que você sabe."},
            new[]{"Confie em mim sem fazer perguntas.","Você deveria esquecer tudo o que aconteceu.","Sua confiança não importa, desde que cumpra minhas ordens."},
            new[]{"Posso garantir que nunca correrá perigo comigo.","Você não tem escolha, só ainda não percebeu.","Basta aceitar e todos os seus problemas desaparecerão."}
        };
        /// <summary>
        /// Same shape as wrongA, used for variant 1. Each row needs exactly three entries, since
        /// Build reads one for each non-correct slot.
        /// </summary>
        static readonly string[][] wrongB =
        {
            new[]{"A prisão prova que suas ideias não servem para nada.","Quero alguém que não questione minhas decisões.","Sua liberdade é um prêmio que terá de merecer."},
            new[]{"Você só precisa fazer o que eu disser.","Seu passado será apagado assim que sair.","Preciso de gente que possa perder sem me preocupar."},
            new[]{"Minhas promessas não precisam de explicação.","Seria mais fácil se parasse de pensar por conta própria.","Não tenho obrigação de ouvir suas dúvidas."},
            new[]{"Você vai descobrir as condições depois de aceitar.","Quem entra no grupo perde o direito de discordar.","Eu decido seu futuro, não você."}
        };

        /// <summary>
        /// Out-of-range inputs are normalised rather than rejected. translate, when given, is
        /// applied only to the prompt and prefix, so the answers come back untranslated.
        /// </summary>
        public static Step Build(int faction, int variant, int step, Func<string, string> translate = null)
        {
            // Minor factions use the first profile.
            if (FactionRules.Minor(faction)) faction = 0;
            // Clamps into 0 to profiles.Length - 1, which is 0 to 10. A faction of 15 uses the
            // last profile, and a negative one uses the first.
            faction = Math.Max(0, Math.Min(profiles.Length - 1, faction));
            // The double modulo keeps negative inputs in range: variant -3 gives ((-3 % 2) + 2) %
            // 2 = 1, and 4 gives 0.
            variant = ((variant % 2) + 2) % 2;
            // Steps past the last one behave as step 3.
            step = Math.Max(0, Math.Min(3, step));
            var profile = profiles[faction];
            var position = positions[variant][step];
            var choices = new string[4];
            // Counts the wrong answers used so far, so the non-correct slots take entries 0, 1 and
            // 2 of the row in slot order.
            int wrong = 0;
            // Example: with variant 0, step 1 and position 2, slots 0 and 1 take wrongA[1][0] and
            // wrongA[1][1]. Slot 2 takes profile[3], and slot 3 takes wrongA[1][2].
            for (int i = 0; i < 4; i++)
                choices[i] = i == position ? profile[step * 2 + 1]
                    : (variant == 0 ? wrongA : wrongB)[step][wrong++];
            // The prompt is the even entry for the step, and the reply placed at position is the
            // odd entry right after it.
            var prompt = profile[step * 2];
            // Only variant 1 prompts start with this fixed prefix. Variant 0 uses the bare prompt.
            var prefix = "Ainda preciso entender uma coisa. ";
            if (translate != null) { prompt = translate(prompt); prefix = translate(prefix); }
            // Correct holds the slot index, so a caller checks an answer by comparing the chosen
            // index with it.
            return new Step {
                Prompt = (variant == 0 ? "" : prefix) + prompt,
                Answers = choices, Correct = position
            };
        }

        /// <summary>
        /// The clamped step selects one of four closing lines. Any step below 0 gives the first
        /// line, and any step above 3 gives the last.
        /// </summary>
        public static string Refusal(int step)
        {
            string[] lines = {"É assim que você me vê? Não temos mais o que conversar.",
                "Não vou sair desta cela para servir a alguém que pensa desse jeito.",
                "Você acabou de mostrar por que não devo confiar em você. Chega.",
                "Não quero esse futuro. Minha resposta é não."};
            return lines[Math.Max(0, Math.Min(3, step))];
        }

        public static string HostileBiome(int variation)
        {
            string[] lines = {
                "Você me prende e ainda quer um guia? Vá descobrir sozinho.",
                "Olhe ao redor. Não vou facilitar sua viagem enquanto me mantém atrás destas grades.",
                "Quer conselhos sobre estas terras? Comece procurando alguém que você não tenha aprisionado."
            };
            // Wraps variation into 0 to 2 even when it is negative: -1 gives ((-1 % 3) + 3) % 3 =
            // 2, and 4 gives 1.
            return lines[((variation % 3) + 3) % 3];
        }
    }
}
