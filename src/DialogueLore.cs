/*
 * Supplies the Portuguese lines a squad member says about a faction or a biome. Each topic has one
 * base line and two detail lines. A caller may pass any integer as the variation, which is folded
 * into 0, 1 or 2: 0 reads the base table, while 1 and 2 read the matching row of the detail table.
 * Faction ids are clamped into range, whereas an unknown biome number gets one fixed fallback
 * line. The base and detail tables are indexed in parallel, so adding or reordering an entry in
 * one requires the same change in the other.
 */
using System;

namespace ValheimSquad
{
    /// <summary>
    /// Stateless: every lookup only reads static arrays, so calls need no setup and may come in any
    /// order.
    /// </summary>
    public static class DialogueLore
    {
        /// <summary>
        /// Base faction lines indexed by faction id, with thirteen entries for ids 0 to 12. Ids 3,
        /// 6 and 8 hold empty text here and in both of their detail slots.
        /// </summary>
        static readonly string[] factions =
        {
            "Somos seu esquadrão. Cada um veio de um caminho diferente, mas agora dependemos uns dos outros.",
            "Os Andarilhos são nômades que deixaram para trás a missão de Odin e antigas lealdades. Não reivindicam terras e só pegam em armas quando são atacados.",
            "Os Jurados de Odin foram trazidos pelas Valquírias e abraçaram a provação do Pai-de-Todos no Décimo Mundo. Mantêm a lealdade a Asgard na esperança de alcançar Valhalla.",
            "",
            "Os Traidores do Corvo acreditam que a provação de Odin é uma farsa para manter os mortos lutando para sempre. Chamam os outros guerreiros de servos de Asgard e atacam à vista para impedir a caçada aos Renegados.",
            "Os antigos companheiros de Hervor Bloodtooth fundaram a Companhia da Presa Rubra depois que ela tombou diante do Acorrentado no extremo norte.",
            "",
            "A Companhia de Njord buscou a bênção do deus Vanir para desbravar o Décimo Mundo. Seus guerreiros exploram territórios desconhecidos, recuperam tesouros e negociam pelo caminho.",
            "",
            "A Legião da Chama Esmeralda marchou até as Terras Cinzentas a serviço de Odin. Seduzida pelo poder de Fader e pelas ruínas da antiga civilização do sul, abandonou Valhalla para servir ao mestre dracônico e reerguer seu império.",
            "A Vanguarda da Coroa Quebrada desertou de Odin e jurou lealdade ao antigo império de Yagluth nas Planícies. É uma força militar implacável, obcecada pela glória do rei caído.",
            "O Culto da Raiz Negra ouviu os sussurros da floresta e abandonou o machado, o fogo e a forja. Venera O Ancião e a podridão viva dos Pântanos.",
            "Os Homens da Névoa entraram nas Terras Nebulosas sem proteção. O Eitr bruto e os ecos das minas infestadas corroeram suas mentes. Eles creem que a névoa os esconde do olho de Odin."
        };

        /// <summary>
        /// Base biome lines for biome numbers 0 to 7. Their order must match biomeDetails row by
        /// row, since both are read with the same index.
        /// </summary>
        static readonly string[] biomes =
        {
            "Os Prados parecem tranquilos. Madeira, pedras e frutos ajudam a começar, mas não confunda uma estrada calma com uma estrada segura.",
            "A Floresta Negra esconde cobre e estanho entre as árvores. Vá preparado para os habitantes da mata e não subestime um troll.",
            "No Pântano, a água e o terreno dificultam qualquer retirada. Veneno e mortos-vivos castigam quem chega sem preparação.",
            "Nas Montanhas, o frio pode vencer antes do inimigo. Leve proteção e cuidado com lobos, encostas e caminhos estreitos.",
            "As Planícies enganam pela paisagem aberta. Os fulings e os inimigos que cruzam esses campos exigem atenção constante.",
            "Nas Terras Nevoadas, enxergar o perigo já é uma batalha. O relevo separa companheiros depressa, então avance com cuidado.",
            "As Ashlands oferecem fogo, ruínas e poucos lugares seguros. Entrar é uma coisa; conseguir voltar com todos é outra.",
            "No Norte Profundo, o frio e as criaturas cobram caro por cada erro. Não é uma viagem para quem ainda depende apenas da sorte."
        };

        // Variation 0 is the base lore; variations 1 and 2 add distinct details about the same faction or biome.
        static readonly string[][] factionDetails =
        {
            new[]
            {
                "Um grupo forte não é feito apenas de bons guerreiros. Alguém precisa cuidar dos feridos e garantir que todos voltem.",
                "Já sobrevivi sozinho. Com companheiros, pelo menos existe alguém para te tirar do chão quando tudo dá errado."
            },
            new[]
            {
                "Entre os Andarilhos, uma fogueira compartilhada vale mais que qualquer título.",
                "Cada um segue seu rumo. Se alguém nos atacar na estrada, defendemos quem estiver viajando conosco."
            },
            new[]
            {
                "Erguemos acampamentos fortificados e saímos em busca das crias dos Renegados. Cada caçada é parte da provação.",
                "Para os Jurados, quem deserta do Pai-de-Todos responde pela traição com a própria vida. Julgamos que assim provamos nosso valor diante de Asgard."
            },
            new[] { "", "" },
            new[]
            {
                "Os Traidores do Corvo armam emboscadas perto dos altares. Para eles, cada sacrifício é mais uma batalha que Odin manda os mortos travarem.",
                "Já quebraram marcos rúnicos para apagar as pistas dos Renegados. Querem que a caçada termine antes que outros guerreiros cheguem aos altares."
            },
            new[]
            {
                "Hervor nos ensinou a preparar uma caçada antes de partir. Marchar para o gelo agora seria deixar o Acorrentado vencer mais uma vez.",
                "Exploramos o Décimo Mundo para reunir gente e recursos. Quando estivermos prontos, voltaremos ao norte para concluir o que Hervor começou."
            },
            new[] { "", "" },
            new[]
            {
                "As viagens da Companhia começam onde o mapa acaba. Tudo que descobrimos volta com a expedição, inclusive as rotas de volta.",
                "Trazemos tesouros de ruínas e trocamos o que recuperamos por suprimentos para a próxima viagem. A guerra de Odin é só uma parte do que existe neste mundo."
            },
            new[] { "", "" },
            new[]
            {
                "A Legião veio às Terras Cinzentas para caçar Fader. Foi olhando as ruínas do sul que começou a imaginar o que poderia erguer ao lado dele.",
                "Chamamos de Império da Chama Esmeralda aquilo que queremos reerguer. A Vanguarda diz servir a outro rei. Cada patrulha nossa nas fronteiras sabe o que isso significa."
            },
            new[]
            {
                "A Vanguarda segue a coroa de Yagluth. Nas Planícies, estudamos as ruínas do seu império e marchamos sob o nome do rei caído.",
                "Odin nos mandou caçar os Renegados. A Legião escolheu Fader. Nós juramos por Yagluth, e nossa vanguarda mantém a formação quando as duas marchas se cruzam."
            },
            new[]
            {
                "Cobrimos o corpo com musgo, lama e cascas antigas. A raiz nos protege onde o fogo e a forja deixaram cicatrizes.",
                "O Ancião falou primeiro na mata. No Pântano, a podridão viva ainda carrega a voz dele."
            },
            new[]
            {
                "Entramos nas minas sem proteção. Os ecos continuaram depois que saímos, e o Eitr já tinha entrado na nossa cabeça.",
                "A névoa nos esconde do olho de Odin. Lá dentro, quem vem atrás de nós logo aprende a temer o que não consegue ver."
            }
        };

        /// <summary>
        /// Two detail lines per biome, in the same order as biomes. Biome reads slot variation
        /// minus one, so each row needs exactly two entries, or variation 1 or 2 would index past
        /// its end.
        /// </summary>
        static readonly string[][] biomeDetails =
        {
            new[]
            {
                "Aqui é mais fácil reunir madeira e encontrar frutos. Aproveite para preparar bandagens e um lugar seguro antes de viajar.",
                "Os campos abertos ajudam a enxergar quem se aproxima. Mesmo assim, sair de noite sem observar os arredores continua sendo uma má ideia."
            },
            new[]
            {
                "As árvores escondem tanto os inimigos quanto seus companheiros. Se o grupo se espalhar, reencontrar alguém ferido pode ser difícil.",
                "Cobre e estanho atraem gente para esta mata. O problema é que minerar faz barulho, e nem tudo que vem investigar é amigável."
            },
            new[]
            {
                "Não persiga um inimigo sem olhar o caminho de volta. Entre água, raízes e passagens estreitas, uma perseguição pode virar emboscada.",
                "Aprenda a reconhecer um lugar seco para recuar. Quando o grupo está ferido e cercado, poucos passos de terreno firme fazem diferença."
            },
            new[]
            {
                "Uma encosta que parece curta vista de baixo pode separar o grupo inteiro. Escolha por onde subir antes de mandar todos avançarem.",
                "O frio não se importa com sua coragem. Verifique a proteção de cada companheiro; basta um despreparado para complicar a viagem de todos."
            },
            new[]
            {
                "Nas Planícies, enxergar longe ajuda, mas também significa ser visto. Observe quem anda por perto antes de escolher onde parar.",
                "Não subestime os inimigos menores destes campos. Aqui, tamanho e perigo nem sempre andam juntos."
            },
            new[]
            {
                "Nesta neblina, o silêncio pode enganar. Procure uma posição onde o grupo consiga se reunir antes de enfrentar o que não está vendo.",
                "As pedras e os desníveis criam caminhos tortuosos. Às vezes é melhor contornar uma formação do que tentar atravessá-la às pressas."
            },
            new[]
            {
                "O fogo castiga qualquer planejamento ruim. Reserve um caminho de retirada e não espere o primeiro ferido para pensar em abrigo.",
                "Nas Ashlands, uma construção resistente é valiosa, mas não substitui bons guardas. As ruínas também escondem aproximações perigosas."
            },
            new[]
            {
                "Uma marcha longa por estas terras exige preparo. Quando alguém fica para trás, voltar para buscá-lo pode ser tão perigoso quanto avançar.",
                "O Norte não perdoa um grupo mal equipado. Repare nas condições dos companheiros antes de pensar no próximo combate."
            }
        };

        /// <summary>
        /// Folds any int into 0 to 2, including negatives, which C#'s % alone would leave negative:
        /// 7 gives 1, -1 gives (-1+3)%3 = 2, and -4 gives -1 and then 2.
        /// </summary>
        static int Variant(int value) { return ((value % 3) + 3) % 3; }

        /// <summary>
        /// The id selects the faction row, and the variation selects which of that row's three
        /// lines is returned.
        /// </summary>
        public static string Faction(int id, int variation = 0)
        {
            // Clamps rather than rejects, so -5 reads id 0 and 40 reads id 12, returning the
            // nearest end's text.
            id = Math.Max(0, Math.Min(factions.Length - 1, id));
            var selected = Variant(variation);
            // Variant 0 reads the base table, while 1 and 2 read detail slots 0 and 1 of the same
            // row; for example, Faction(4, 5) folds 5 to 2 and returns factionDetails[4][1].
            return selected == 0 ? factions[id] : factionDetails[id][selected - 1];
        }

        /// <summary>
        /// Unlike Faction, the biome number is range-checked rather than clamped, so a number past
        /// the table never returns another biome's text.
        /// </summary>
        public static string Biome(int biome, int variation = 0)
        {
            // Fallback for any number outside 0 to 7, whatever the variation.
            if (biome < 0 || biome >= biomes.Length) return "Conheço melhor as estradas em terra firme. Aqui é melhor observar antes de avançar.";
            var selected = Variant(variation);
            // Uses the same selection as Faction: Biome(2, -2) folds -2 to 1 and returns
            // biomeDetails[2][0].
            return selected == 0 ? biomes[biome] : biomeDetails[biome][selected - 1];
        }
    }
}
